/*
 * Models octave-band spectrum measurements: a time-series type built on TimeMeasureBase, its value
 * type, a sample-indexed value variant, a holder of fixed spectrum arrays, a configuration and an
 * equality comparer. OctaveMeasureConfig is filled either by serializer binding through the
 * parameterless constructor or from a JObject through the JObject constructor or FromJObject, both
 * of which call Initialize, which reads only some of its properties. The comparer treats two
 * configurations as the same when their measureId strings match, so sets and Distinct calls keep
 * one configuration per measure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Raven.Client.Documents;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace MiriLia.NsModules
{
    /// <summary>
    /// Adds no members; everything comes from TimeMeasureBase closed over OctaveMeasureConfig and
    /// OctaveMeasureValue.
    /// </summary>
    public class Octavemeasures : TimeMeasureBase<OctaveMeasureConfig, OctaveMeasureValue>
    {

    }
    public class OctaveMeasureValue : IMeasureMultipleValue
    {
        public string status { get; set; } = string.Empty;
        public long timestamp { get; set; }
        /// <summary>
        /// Each key maps to a list of nullable values, so a missing value can sit inside a series.
        /// </summary>
        public Dictionary<string, List<double?>> data { get; set; } = new();
        public object? marker { get; set; }
        public object? overload { get; set; }
    }
    public class OctaveMeasureSampleValue : IMeasureMultipleValue
    {
        public long sample { get; set; }
        /// <summary>
        /// Newtonsoft.Json skips timestamp, so a serialized sample carries only its sample index;
        /// System.Text.Json still writes it, as this attribute is Newtonsoft's.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public long timestamp { get; set; }
        public string status { get; set; } = string.Empty;
        public Dictionary<string, List<double?>> data { get; set; } = new();
        public object? marker { get; set; }
        public object? overload { get; set; }
    }
    public class OctaveMeasureData
    {
        public double[] OCTAVE_500 { get; set; } = [];
        public double OCTAVE_500_ADDITIONAL_VALUE { get; set; } = 0;
        public double[] REPORT_OCTAVE_60000 { get; set; } = [];
        public double REPORT_OCTAVE_60000_ADDITIONAL_VALUE { get; set; } = 0;
        public double[] REPORT_OCTAVE_1000 { get; set; } = [];
        /// <summary>
        /// Unlike the other two additional values, this one is an array.
        /// </summary>
        public double[] REPORT_OCTAVE_1000_ADDITIONAL_VALUE { get; set; } = [];
    }
    public class OctaveMeasureConfig : IMeasureConfig
    {
        public string spectreType { get; set; } = string.Empty;
        public string spectreAverageType { get; set; } = string.Empty;
        public string spectreAverageWeight { get; set; } = string.Empty;
        public bool shift { get; set; } = false;
        public string auxiliaryPond { get; set; } = string.Empty;
        public string measureId { get; set; } = string.Empty;
        public double period { get; set; } = 0;
        public string[] bands { get; set; } = [];
        public string additionalValueMeasureId { get; set; } = string.Empty;
        public bool useTimestempAsSpan { get; set; }
        public string CloudMeasureId { get; set; } = string.Empty;
        /// <summary>
        /// Both attributes map the JSON name measureType to this property for Newtonsoft.Json and
        /// System.Text.Json alike; Initialize does not read it.
        /// </summary>
        [JsonProperty(PropertyName = "measureType")]
        [JsonPropertyName("measureType")]
        public string MeasurementType { get; set; } = string.Empty;

        [JsonProperty(PropertyName = "measureStep")]
        [JsonPropertyName("measureStep")]
        public string MeasurementStep { get; set; } = string.Empty;
        public string integration { get; set; } = string.Empty;
        /// <summary>
        /// class is a C# keyword, so the property is named classe and mapped to "class" for both
        /// serializers.
        /// </summary>
        [JsonProperty(PropertyName = "class")]
        [JsonPropertyName("class")]
        public string classe { get; set; } = string.Empty;
        public string type { get; set; } = string.Empty;
        public string label { get; set; } = string.Empty;
        public string pond { get; set; } = string.Empty;
        public string category { get; set; } = string.Empty;
        public string parameterClass { get; set; } = string.Empty;
        public int format {  get; set; }

        public int size {  get; set; }
        public double band_start { get; set; }
        public double band_step {  get; set; }
        public int band_number { get; set; }

        public OctaveMeasureConfig() { }

        public OctaveMeasureConfig(JObject src)
        {
            Initialize(src);
        }

        /// <summary>
        /// Copies a fixed set of keys from src; useTimestempAsSpan, CloudMeasureId,
        /// MeasurementType, MeasurementStep, classe, type, label, format, size and the band_ fields
        /// are not read and keep whatever value they already had. String keys missing from src
        /// become empty strings.
        /// </summary>
        private void Initialize(JObject src)
        {
            spectreType = src.GetValue("spectreType")?.ToString() ?? string.Empty;
            spectreAverageType = src.GetValue("spectreAverageType")?.ToString() ?? string.Empty;
            spectreAverageWeight = src.GetValue("spectreAverageWeight")?.ToString() ?? string.Empty;
            auxiliaryPond = src.GetValue("auxiliaryPond")?.ToString() ?? string.Empty;
            // shift and period have no fallback: a missing key passes an empty string, which
            // bool.Parse and double.Parse reject with FormatException, so src must contain both.
            shift = bool.Parse(src.GetValue("shift")?.ToString() ?? string.Empty);
            measureId = src.GetValue("measureId")?.ToString() ?? string.Empty;
            additionalValueMeasureId = src.GetValue("additionalValueMeasureId")?.ToString() ?? string.Empty;
            period = double.Parse(src.GetValue("period")?.ToString() ?? string.Empty);
            // When src has no bands key, bands keeps its current value, which is an empty array on
            // a new instance.
            if (src.ContainsKey("bands"))
            {
                bands = (string[])(src["bands"] as JArray)?.ToObject(typeof(string[]));
            }
            integration = src.GetValue("integration")?.ToString() ?? string.Empty;
            parameterClass = src.GetValue("parameterClass")?.ToString() ?? string.Empty;
            pond = src.GetValue("pond")?.ToString() ?? string.Empty;
            category = src.GetValue("category")?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Re-reads src into an existing instance, so properties Initialize skips keep their
        /// earlier values.
        /// </summary>
        public void FromJObject(JObject src)
        {
            Initialize(src);
        }
    }

    public class OctaveMeasureConfigComparer : IEqualityComparer<OctaveMeasureConfig>
    {
        /// <summary>
        /// Two nulls compare equal; a null against a config with an empty measureId compares
        /// unequal, because null differs from string.Empty.
        /// </summary>
        public bool Equals(OctaveMeasureConfig? x, OctaveMeasureConfig? y)
        {
            return x?.measureId == y?.measureId;
        }

        /// <summary>
        /// Hashes only measureId, in line with Equals, so configs that compare equal share a hash.
        /// </summary>
        public int GetHashCode([DisallowNull] OctaveMeasureConfig obj)
        {
            return obj.measureId.GetHashCode();
        }
    }
}
