/*
 * Extends the timestamped measure value with data mapping each key to a list of nullable doubles,
 * so single samples can be null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiriLia.NsModules
{
    public interface IMeasureMultipleValue:IMeasureValue
    {
        Dictionary<string, List<double?>> data { get; set; }
    }
}
