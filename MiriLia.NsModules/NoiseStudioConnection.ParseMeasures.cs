/*
 * Parses each sound measure in the list into a Dl5 result and keeps a latest timestamp for each
 * measure. Among measures whose config is not GLOBALS, it also tracks the smallest configured
 * period. It returns the last Dl5, that period, the index of the measure that set it, and the
 * timestamp array.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using MiriLia.NsModules.Model;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using MathNet.Numerics.RootFinding;
using NodaTime;
using NodaTime.Extensions;
using NodaTime.Text;

namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        private (Dl5, int, int, DateTime[]) ParseMeasures<T>(DateTime[] maxTimeStamps, SoundMeasure category,
            String sessionId,
            SoundSession selectedSession, int period, List<T> lista) where T : SoundMeasure
        {
            log.Debug("Begin");
            (Dl5, int, int, DateTime[]) listaDl5 = (null, period, 0, maxTimeStamps);
            // With no timestamps given, a new array sized to the list is used, starting at default
            // values. Otherwise the given array must be at least as long as the list, and it is
            // updated in place.
            if (maxTimeStamps.Length == 0)
            {
                maxTimeStamps = new DateTime[lista.Count];
            }

            for (int count = 0; count < lista.Count; count++)
            {
                T misura = lista[count];
                var dl5 = ParseMisura(category, sessionId, selectedSession, misura, maxTimeStamps[count],
                    MeasureType, SourcePosition);
                if (dl5?.Dl5 != null)
                {
                    // Later results overwrite earlier ones, so Item1 ends as the last Dl5
                    // produced.
                    listaDl5.Item1 = dl5.Dl5;
                    maxTimeStamps[count] = dl5.MaxTimeStamp;
                    if (listaDl5.Item4.Length == 0)
                    {
                        listaDl5.Item4 = maxTimeStamps;
                    }

                    if (misura.config is not null && misura.config.Count > 0 &&
                        (misura.config[0] as Newtonsoft.Json.Linq.JObject)?.ContainsKey("measureType") &&
                        misura.config[0]["measureType"]?.ToString() != "GLOBALS")
                    {
                        // For example, starting from period 60, periods 30 and then 10 leave Item2
                        // at 10 and Item3 at that measure's index.
                        dynamic periodTmp = misura.config[0]["period"];
                        if (periodTmp < listaDl5.Item2 || listaDl5.Item4.Length == 0)
                        {
                            if (periodTmp is not null)
                            {
                                listaDl5.Item2 = (int) periodTmp;
                                listaDl5.Item3 = count;
                            }
                        }
                    }
                }
            }

            log.Debug("End");
            // If no measure yields a Dl5, Item1 stays null and Item2 and Item3 keep their starting
            // values.
            return listaDl5;
        }
    }
}
