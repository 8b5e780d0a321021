/*
 * Holds an activated license's claims and derives, for the ENS and SIS modules, an enabled flag
 * and a numeric option from the Modules entries. Each module is found by the first entry whose
 * lowercased text starts with the module's prefix. Its option is the integer after the first '#',
 * with 0 when the entry is absent, has no '#' or the text does not parse.
 */
using System;
using System.Linq;

namespace MiriLia.NsUtility
{
    public class ActivatedLicensePayload
    {
        public const string ENS = "ns-ens";
        public const string SIS = "ns-sis";

        public string Code { get; set; } = string.Empty;
        public DateTime IssuedAt { get; set; } = DateTime.MinValue;

        public string Issuer { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string[] Modules { get; set; } = Array.Empty<string>();

        public ActivatedLicensePayload() { }
        public ActivatedLicensePayload(ActivatedLicensePayload activatedLicensePayload)
        {
            Code = activatedLicensePayload.Code;
            IssuedAt = activatedLicensePayload.IssuedAt;
            ExpirationTime = activatedLicensePayload.ExpirationTime;
            Issuer = activatedLicensePayload.Issuer;
            Subject = activatedLicensePayload.Subject;
            // ToArray gives the copy its own array, so replacing an element in one payload's
            // Modules leaves the other unchanged.
            Modules = activatedLicensePayload.Modules.ToArray();
            TotalLicenses = activatedLicensePayload.TotalLicenses;
            ActiveLicense = activatedLicensePayload.ActiveLicense;
        }

        public DateTime? ExpirationTime { get; set; }

        public int TotalLicenses { get; set; }
        public int ActiveLicense { get; set; }

        /// <summary>
        /// Entries are lowercased before matching, so "NS-ENS#3" counts. An empty Modules yields
        /// null, hence false.
        /// </summary>
        public bool EnsEnabled { get => !string.IsNullOrEmpty(Modules.FirstOrDefault(m => m.ToLower().StartsWith(ENS))); }
        public int EnsOption
        {
            get
            {
                int option = 0;
                // For example, "ns-ens#2#5" splits into "ns-ens", "2" and "5", so the option is 2.
                string m = Modules.FirstOrDefault(m => m.ToLower().StartsWith(ENS)) ?? string.Empty;
                if (!string.IsNullOrEmpty(m))
                {
                    var parts = m.Split('#');
                    // A failed TryParse, as with "ns-ens#x", sets option to 0.
                    if (parts.Length > 1) { int.TryParse(parts[1], out option); }
                }
                return option;
            }
        }
        /// <summary>
        /// Same rule as EnsEnabled, using the SIS prefix.
        /// </summary>
        public bool SisEnabled { get => !string.IsNullOrEmpty(Modules.FirstOrDefault(m => m.ToLower().StartsWith(SIS))); }
        public int SisOption
        {
            get
            {
                int option = 0;
                string m = Modules.FirstOrDefault(m => m.ToLower().StartsWith(SIS)) ?? string.Empty;
                if (!string.IsNullOrEmpty(m))
                {
                    var parts = m.Split('#');
                    if (parts.Length > 1) { int.TryParse(parts[1], out option); }
                }
                return option;
            }
        }
    }
}
