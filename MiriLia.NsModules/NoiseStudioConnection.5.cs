/*
 * Walks a session's sound measures in order, asking ParseMisura2 to build a data log entry for
 * each one from the last timestamp stored at its index. It returns the last entry produced, the
 * period and index of a selected measure, and the timestamp array, which is updated in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using MiriLia.NsModules.Model.GraphQLCodeGen;
using MiriLia.NsModules.Model.GraphQLCodeGen.GQLMutateTypes;
using MiriLia.NsModules.Model.GraphQLCodeGen.GQLQueryTypes;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsModules.Model.GraphQLCodeGen.Complex;
using MiriLia.NsModules.Model.GraphQLCodeGen.Inputs;
using MiriLia.NsModules.NsUi.Wizards;
using MiriLia.NsStudioInterfaces;
using MiriLia.NsUtility;
using MiriLia.NsUtility.Additionals;
using Newtonsoft.Json;
using GraphQL;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.SystemTextJson;

namespace MiriLia.NsModules;

public partial class NoiseStudioConnection : BaseLogged
{

    

private async Task<(Dl5?, int, int, DateTime[])> ParseMeasures2<T>(DateTime[] maxTimeStamps, SoundMeasure category, string sessionId, SoundSession selectedSession, int period, List<T> lista) where T : SoundMeasure
{
    log.Debug("Begin");
    (Dl5?, int, int, DateTime[]) ret = (null, 0, 0, maxTimeStamps);
    // An empty array means no timestamps are stored yet, so one slot per measure is created. A
    // non-empty array must have at least lista.Count slots, or the indexing below throws.
    if (maxTimeStamps.Length == 0)
    {
        maxTimeStamps = new DateTime[lista.Count];
    }
    for (int i = 0; i < lista.Count; i++)
    {
        var misura = lista[i];
        InitDl5Response? response = await ParseMisura2(category, sessionId, selectedSession, misura, maxTimeStamps[i]);

        if (response?.Dl5 != null)
        {
            // Each success overwrites the entry, so the last successful measure's entry is
            // returned.
            ret.Item1 = response.Dl5;
            maxTimeStamps[i] = response.MaxTimeStamp;
            var measurePeriod = misura.config[0]["period"];
            // ret.Item4 starts as the caller's array, so with an empty input the first success is
            // always selected. After that, any success whose period is below the period argument
            // replaces the pick. For example, with period 10 and measure periods 5 then 3, index 1
            // is kept.
            if ((measurePeriod < period) || (ret.Item4.Length == 0))
            {
                ret.Item2 = (int)measurePeriod;
                ret.Item3 = i;
                ret.Item4 = maxTimeStamps;
            }
        }

    }
    log.Debug("End");
    return ret;
}
}
