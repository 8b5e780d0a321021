/*
 * Third-octave sound event. Its config lists bands next to the parameter class and id, and each
 * value maps names to double arrays over a time range.
 */
using System.Collections.Generic;
using MiriLia.NsModules;

namespace MiriLia.NsModules
{
    public class SoundThirdOctaveMeasureEvent : TimeMeasureBase<SoundThirdOctaveMeasureEventConfig, SoundThirdOctaveMeasureEventValue>
    {
    }

    public class SoundThirdOctaveMeasureEventValue
    {
        public long fromTimestamp { get; set; }
        public long toTimestamp { get; set; }
        /// <summary>
        /// data has no initializer and stays null until it is assigned.
        /// </summary>
        public Dictionary<string, double[]> data { get; set; }
    }

    public class SoundThirdOctaveMeasureEventConfig : SingleMeasureConfig
    {
        public string parameterClass { get; set; } = string.Empty;
        public string id { get; set; } = string.Empty;
        public double[] bands { get; set; } = new double[0];
    }
}
