/*
 * Plain record of one licensed serial number, its machine, and its available and used instance
 * counts.
 */
namespace MiriLia.NsUtility
{
    public class LicenseCloud
    {
        public string SerialNumber { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
        public int AvailableInstances { get; set; }
        public int UsedInstances { get; set; }
    }
}
