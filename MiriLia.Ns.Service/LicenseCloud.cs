/*
 * Carries a cloud license record's serial number, machine id and instance counts, mapped to
 * camelCase JSON keys for both serializers; string fields default to empty rather than null.
 */
using System.Text.Json.Serialization;

using Newtonsoft.Json;


namespace MiriLia.Ns.Service;

public class LicenseCloud
{
    [JsonProperty("availableInstances")]
    [JsonPropertyName("availableInstances")]
    public int AvailableInstances { get; set; }

    [JsonProperty("serialNumber")]
    [JsonPropertyName("serialNumber")]
    public string SerialNumber { get; set; } = string.Empty;

    [JsonProperty("machineId")]
    [JsonPropertyName("machineId")]
    public string MachineId { get; set; } = string.Empty;

    [JsonProperty("usedInstances")]
    [JsonPropertyName("usedInstances")]
    public int UsedInstances { get; set; }
}
