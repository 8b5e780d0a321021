/*
 * Three kinds of source type. Standard is zero, which makes it the default.
 */
using Newtonsoft.Json.Converters;

namespace MiriLia.NsModules.Db
{
    public enum SorgenteType
    {
        Standard,
        Statutaria,
        Temporale,
    }
}
