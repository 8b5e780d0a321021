/*
 * The measure lists DownloadMisura names a workspace's download by (nameof), typed as the session's.
 */
using Newtonsoft.Json;

namespace MiriLia.NsModules.Model.GraphQLCodeGen.Types
{
    public partial class Workspace
    {
        /// <summary>
        /// Each JsonProperty repeats its property's own name, which fixes the JSON key: renaming a
        /// property changes what nameof gives but not the key that is read. No list has an
        /// initializer, so one missing from the JSON stays null.
        /// </summary>
        [JsonProperty("timeSingleMeasures")] public List<SoundTimeMeasure> timeSingleMeasures { get; set; }
        [JsonProperty("timeOctaveMeasures")] public List<SoundTimeMeasure> timeOctaveMeasures { get; set; }
        [JsonProperty("timeThirdOctaveMeasures")] public List<SoundTimeMeasure> timeThirdOctaveMeasures { get; set; }
        [JsonProperty("timeStatisticsMeasures")] public List<SoundTimeMeasure> timeStatisticsMeasures { get; set; }
        [JsonProperty("timeFFTMeasures")] public List<SoundTimeMeasure> timeFFTMeasures { get; set; }
        /// <summary>
        /// The sample lists use SoundSampleMeasure instead of SoundTimeMeasure, so code that moves
        /// between a time list and a sample list of the same band has to handle both types.
        /// </summary>
        [JsonProperty("sampleSingleMeasures")] public List<SoundSampleMeasure> sampleSingleMeasures { get; set; }
        [JsonProperty("sampleOctaveMeasures")] public List<SoundSampleMeasure> sampleOctaveMeasures { get; set; }
        [JsonProperty("sampleThirdOctaveMeasures")] public List<SoundSampleMeasure> sampleThirdOctaveMeasures { get; set; }
        [JsonProperty("soundTimeSeries")] public List<SoundTimeSerie> soundTimeSeries { get; set; }
        [JsonProperty("eventSingleMeasures")] public List<SoundEventMeasure> eventSingleMeasures { get; set; }
        [JsonProperty("eventThirdOctaveMeasures")] public List<SoundEventMeasure> eventThirdOctaveMeasures { get; set; }
        [JsonProperty("eventStatisticsMeasures")] public List<SoundEventMeasure> eventStatisticsMeasures { get; set; }
    }
}
