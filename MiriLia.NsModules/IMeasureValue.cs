/*
 * Declares a measure value that carries a long timestamp, the base of IMeasureMultipleValue.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiriLia.NsModules
{
    public interface IMeasureValue
    {
        long timestamp { get; set; }
    }
}
