/*
 * Settings for a measure configuration, in lower-case properties. FromJObject takes a Newtonsoft
 * JObject as the source to load them from.
 */
using Newtonsoft.Json.Linq;

namespace MiriLia.NsModules
{
    public interface IMeasureConfig
    {
        string label { get; set; }
        string pond { get; set; }
        string category { get; set; }
        string integration { get; set; }
        string parameterClass { get; set; }
        string type { get; set; }

        void FromJObject(JObject src);
    }
}
