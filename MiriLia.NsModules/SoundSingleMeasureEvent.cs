using System.Collections.Generic;
using MiriLia.NsModules;

namespace MiriLia.NsModules
{
    public class SoundSingleMeasureEvent : TimeMeasureBase<SoundSingleMeasureEventConfig, SoundSingleMeasureEventValue>
    {
        
    }

    /// <summary>
    /// A value of this type is one time range holding readings keyed by name; a reading can be
    /// null.
    /// </summary>
    public class SoundSingleMeasureEventValue
    {
        public long fromTimestamp { get; set; }        
        public long toTimestamp { get; set; }
        /// <summary>
        /// Unlike the other defaults in this file, data starts as null, so callers must check it
        /// before use.
        /// </summary>
        public Dictionary<string, double?> data { get; set; } = null;                
    }

    public class SoundSingleMeasureEventValue2
    {
        public long fromTimestamp { get; set; }
        public long toTimestamp { get; set; }
        /// <summary>
        /// This type has the same shape under the name Values, with no initializer, so it also
        /// starts null.
        /// </summary>
        public Dictionary<string, double?> Values { get; set; } 
    }
    
    /// <summary>
    /// The config adds a parameter class and an id to SingleMeasureConfig.
    /// </summary>
    public class SoundSingleMeasureEventConfig : SingleMeasureConfig
    {
        public string parameterClass { get; set; } = string.Empty;
        public string id { get; set; } = string.Empty;        
    }
}
