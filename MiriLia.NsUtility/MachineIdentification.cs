// Identifier of this machine, used to bind a stored licence record to the machine it was saved on.
using System.Security.Cryptography;
using System.Text;

namespace MiriLia.NsUtility
{
    public static class MachineIdentification
    {
        /// <summary>Hex SHA-256 of the OS machine id (/etc/machine-id) or, lacking it, of the machine name.</summary>
        public static string GetMachineIdentifier()
        {
            string source = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        }
    }
}
