/*
 * Reuses StatisticsEventConfig for statistics keyed by a single Timestamp instead of a from/to
 * range.
 */
using MiriLia.NsUtility;
using System.Collections.Generic;

namespace MiriLia.NsModules
{
    public class StatisticsTime : TimeMeasureBase<StatisticsEventConfig, TimeStatisticsValue>
    {

    }

    public class TimeStatisticsValue
    {
        public long Timestamp { get; set; }
        public Dictionary<string, double[]> data { get; set; }
    }
}
