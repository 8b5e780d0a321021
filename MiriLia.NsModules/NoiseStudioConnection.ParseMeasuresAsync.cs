/*
 * Parses every measure in the list for one session, keeping one latest timestamp per measure so
 * each parse resumes where that measure last stopped, and returns the last parsed Dl5 with the
 * period and index of the finest measure below the given limit.
 */
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using GraphQL;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using Newtonsoft.Json;
using NodaTime;
using NodaTime.TimeZones;
using System.Collections.Concurrent;


namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        private async Task<(Dl5?, int, int, DateTime[])> ParseMeasures2<T>(DateTime[] maxTimeStamps, SoundMeasure category, string sessionId, SoundSession selectedSession, int period, List<T> lista) where T : SoundMeasure
        {
            log.Debug("Begin");
            (Dl5? Dl5, int Period, int MeasureIndex, DateTime[] MaxTimeStamp) ret = (null, 0, 0, maxTimeStamps);
            if (maxTimeStamps.Length == 0)
            {
                // First call: one default timestamp per measure, indexed like lista.
                maxTimeStamps = new DateTime[lista.Count];
            }
            for (int i = 0; i < lista.Count; i++)
            {
                var misura = lista[i];
                var result = await ParseMisura2(category, sessionId, selectedSession, misura, maxTimeStamps[i]);
                if (result?.Dl5 is not null)
                {
                    // A later successful measure overwrites an earlier Dl5.
                    ret.Dl5 = result.Dl5;
                    maxTimeStamps[i] = result.MaxTimeStamp;

                    var misuraPeriod = misura.config[0]["period"];
                    // Keeps the smallest period under the limit; while ret.MaxTimeStamp is still
                    // empty, the first success is taken whatever its period. Example: limit 60,
                    // periods 30 then 10 gives index 0 with 30, then index 1 with 10.
                    if ((misuraPeriod < period && (ret.Period == 0 || misuraPeriod < ret.Period)) || ret.MaxTimeStamp.Length == 0)
                    {
                        ret.Period = (int)misuraPeriod;
                        ret.MeasureIndex = i;
                        ret.MaxTimeStamp = maxTimeStamps;
                    }
                }
            }
            log.Debug("End");
            return ret;
        }
    }
}
