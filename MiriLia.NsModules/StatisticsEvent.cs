/*
 * Statistics event on TimeMeasureBase. Its config carries a parameter class, an id and a jagged
 * classes array, and each value maps names to double arrays over a from/to range.
 */
using System.Collections.Generic;
using MiriLia.NsModules;

namespace MiriLia.NsModules
{
    public class StatisticsEvent : TimeMeasureBase<StatisticsEventConfig, StatisticsEventValue>
    {

    }

    public class StatisticsEventValue
    {
        public long fromTimestamp { get; set; }        
        public long toTimestamp { get; set; }
        public Dictionary<string, double[]> data { get; set; }
    }

    public class StatisticsEventConfig : SingleMeasureConfig
    {
        public string parameterClass { get; set; } = string.Empty;
        public string id { get; set; } = string.Empty;
        /// <summary>
        /// classes starts as an empty outer array, so no inner arrays exist until it is assigned.
        /// </summary>
        public double[][] classes { get; set; } = new double[0][];
    }
}
