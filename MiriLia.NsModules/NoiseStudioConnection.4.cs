/*
 * Runs each measure in the list through ParseMisura, passing in that measure's previous newest
 * timestamp. It returns a tuple holding the last Dl5 produced, the smallest non-GLOBALS period
 * seen, that measure's index and the timestamp array. The array is updated in place per index.
 */
using MiriLia.NsLegacy;
using MiriLia.NsUtility;
using MiriLia.NsModules.Provider;
using MiriLia.NsModules.Model;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;

using Newtonsoft.Json.Linq;

namespace MiriLia.NsModules;

public partial class NoiseStudioConnection : BaseLogged
{
    private (Dl5?, int, int, DateTime[]) ParseMeasures<T>(DateTime[] maxTimeStamps, SoundMeasure category, string sessionId, SoundSession selectedSession, int period, List<T> lista) where T : SoundMeasure
    {
        log.Debug("Begin");
        (Dl5?, int, int, DateTime[]) result = (null, period, 0, maxTimeStamps);

        if (maxTimeStamps.Length == 0)
        {
            // An empty input gets a fresh array with one default timestamp per measure.
            // result.Item4 keeps the empty array until some measure yields data.
            maxTimeStamps = new DateTime[lista.Count];
        }


        for (int i = 0; i < lista.Count; i++)
        {
            T ele = lista[i];

            InitDl5Response response = ParseMisura(category, sessionId, selectedSession, ele, maxTimeStamps[i], MeasureType, SourcePosition);
            // A measure whose parse yields no Dl5 leaves its timestamp slot and the result
            // unchanged.
            if (response?.Dl5 != null)
            {
                // This is overwritten by each successful measure, so the last one in list order
                // wins.
                result.Item1 = response.Dl5;
                maxTimeStamps[i] = response.MaxTimeStamp;
                // This assigns the same array reference, so later slot updates also appear in the
                // returned tuple.
                if (result.Item4.Length == 0) result.Item4 = maxTimeStamps; //la prima volta metto la massima data come le date di partenza
                if (ele.config != null && ele.config.Count > 0 && (ele.config[0] as JObject)?.ContainsKey("measureType") && ele.config[0]["measureType"]?.ToString() != "GLOBALS")
                {
                    var measurePeriod = ele.config[0]["period"];
                    // The strict less-than keeps the first index among equal minima. For example,
                    // periods 60, 30, 30 against a start of 60 give period 30 at index 1.
                    if (measurePeriod < result.Item2 || result.Item4.Length == 0)
                    {
                        if (measurePeriod != null)
                        {
                            result.Item2 = (int)measurePeriod;
                            result.Item3 = i; //L'indice della misura con il periodo minore
                        }
                    }
                }
            }
        }
        log.Debug("End");
        return result;
    }
}
