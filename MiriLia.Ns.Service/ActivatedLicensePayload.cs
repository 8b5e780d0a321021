/*
 * Holds a license payload that Newtonsoft.Json or System.Text.Json can map from short keys such as
 * "iat" and "sub", and derives flags and options from the Modules strings. A module entry is
 * matched by a lowercased prefix, and an integer option may follow a '#'.
 */
using System.Text.Json.Serialization;

using Newtonsoft.Json;

namespace MiriLia.Ns.Service;

public class ActivatedLicensePayload
{
    public const string ENS = "ns-ens";

    public const string SIS = "ns-sis";

    public DateTime? ExpirationTime { get; set; }

    /// <summary>
    /// The first module whose lowercased text starts with "ns-ens" counts, so "NS-ENS#2" enables
    /// it.
    /// </summary>
    public bool EnsEnabled => !string.IsNullOrEmpty(Modules.FirstOrDefault(m => m.ToLower().StartsWith(ENS)));

    public int EnsOption
    {
        get
        {
            // Stays 0 when no module matches, there is no '#', or the second '#'-separated part
            // isn't an integer; "ns-ens#3" yields 3.
            var v = 0;
            var m = Modules.FirstOrDefault(m => m.ToLower().StartsWith(ENS));
            if (!string.IsNullOrEmpty(m))
            {
                var arr = m.Split('#');
                if (arr.Length > 1)
                {
                    int.TryParse(arr[1], out v);
                }
            }
            return v;
        }
    }

    public bool SisEnabled => !string.IsNullOrEmpty(Modules.FirstOrDefault(m => m.ToLower().StartsWith(SIS)));

    public int SisOption
    {
        get
        {
            // Same parsing as EnsOption, using the "ns-sis" prefix.
            var v = 0;
            var m = Modules.FirstOrDefault(m => m.ToLower().StartsWith(SIS));
            if (!string.IsNullOrEmpty(m))
            {
                var arr = m.Split('#');
                if (arr.Length > 1)
                {
                    int.TryParse(arr[1], out v);
                }
            }
            return v;
        }
    }

    [JsonProperty("code")]
    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonProperty("iat")]
    [JsonPropertyName("iat")]
    public DateTime IssuedAt { get; set; } = DateTime.MinValue;

    [JsonProperty("iss")]
    [JsonPropertyName("iss")]
    public string Issuer { get; set; } = string.Empty;

    [JsonProperty("sub")]
    [JsonPropertyName("sub")]
    public string Subject { get; set; } = string.Empty;

    [JsonProperty("modules")]
    [JsonPropertyName("modules")]
    public string[] Modules { get; set; } = new string[] { };
}
