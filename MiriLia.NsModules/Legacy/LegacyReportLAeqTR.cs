// LAeq over the reference time of a report, with its two Excel sheets (levels and events).
namespace MiriLia.NsModules.Legacy
{
    public class LegacyReportLAeqTR
    {
        public string Name { get; set; } = string.Empty;
        public string Didascalia { get; set; } = string.Empty;
        public string ExcelLaeqTrName { get; set; } = string.Empty;
        public byte[] ExcelLaeqTr { get; set; }
        public string ExcelEventiName { get; set; } = string.Empty;
        public byte[] ExcelEventi { get; set; }
    }
}
