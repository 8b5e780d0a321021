/*
 * Describes a measure's configuration as string fields: label, pond, category, integration,
 * parameterClass and type. Implementers fill them from a JSON object through FromJObject.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiriLia.NsModules
{
    public interface IMeasureConfig 
    {
        string measureId { get; set; }
        string label { get; set; }
        string pond { get; set; }
        string category { get; set; }
        string integration { get; set; }
        string parameterClass { get; set; }
        string type { get; set; }
        void FromJObject(JObject src);
    }


}
