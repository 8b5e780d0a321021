/*
 * Downloads one sound measure of a session in successive time or sample windows through GraphQL
 * queries and returns the last parsed Dl5, or null if nothing was parsed or an error occurred.
 * Each pass builds a query for the current window and parses every measure in the four returned
 * measure lists through ParseMisura2. It keeps per-measure latest timestamps in maxTimeStamps,
 * which are fed back into the next pass. The `_execQuery` collection records every query already
 * sent, and a repeated query ends the loop.
 */
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#nullable disable
namespace MiriLia.NsModules
{
  public partial class NoiseStudioConnection : BaseLogged
  {
    private async Task<Dl5> ChunkMeasure2(
      MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundMeasure category,
      string soundMeasure,
      int pointlimit,
      string sessionId,
      MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSession selectedSession,
      long start,
      long end)
    {
      // Names the current thread after the measure and its window so the trace line below can
      // identify it.
      Thread.CurrentThread.Name = soundMeasure + "_" + DateTimeExtension.UnixTimeStampToDateTime(start, "").ToString("dd/MM/yyyy HH:mm:ss,fff") + "_" + DateTimeExtension.UnixTimeStampToDateTime(end, "").ToString("dd/MM/yyyy HH:mm:ss,fff");
      Trace.WriteLine("thread: " + Thread.CurrentThread.Name);
      // Stays empty until the first non-empty measure list sizes it; slot i holds the latest
      // timestamp ParseMisura2 reported for measure i and is passed back on the next chunk.
      DateTime[] maxTimeStamps = new DateTime[0];
      Dl5 ret;
      try
      {
        ret = null;
        // lastTimestamp and period start at their maximums so the first parsed period always
        // replaces them; indexMinPeriod marks the measure with the smallest period.
        long lastTimestamp = long.MaxValue;
        int period = int.MaxValue;
        int indexMinPeriod = 0;
        int chunk = 0;
        long initial = start;
        do
        {
          // The filter is omitted only for a time-measure category with start 0, so that first
          // request has no range; otherwise, for example, start=1000, end=5000, pointlimit=200
          // yields (filter:{from:1000, to:5000, count:200}).
          string query = "{viewer{workspace(id:\"" + this.SelectedWorkspace?.id + "\"){soundSession(id:\"" + selectedSession.id + "\"){timezone " + soundMeasure + "{config pointLimit totalValues values " + ((category is SoundTimeMeasure && start == 0L ? "" : "(filter:{" + $"from:{start}, " + $"to:{end}, " + $"count:{pointlimit}" + "})") ?? "") + "}}}}}";
          // An identical query already sent ends the loop, which also stops it when start fails to
          // advance between chunks.
          if (!this._execQuery.Contains(query))
          {
            this._execQuery.Add(query);
            GraphQL.GraphQLResponse<Query> response = await MiriLia.NsUtility.GraphQL.SendGraphQLQuery<Query>(query, this.LoggedUser?.Client.Url, this.LoggedUser?.Token);
            if (response?.Data?.viewer?.workspace?.soundSession != null)
            {
              SoundSession sound = response.Data.viewer.workspace.soundSession;
              int i;
              // All four measure lists are handled alike: parse each measure with its previous max
              // timestamp, keep the Dl5, store the new max and track the smallest period.
              if (sound.timeSingleMeasures?.Count > 0)
              {
                if (maxTimeStamps.Length == 0)
                  maxTimeStamps = new DateTime[sound.timeSingleMeasures.Count];
                for (i = 0; i < sound.timeSingleMeasures.Count; ++i)
                {
                  SoundTimeMeasure m = sound.timeSingleMeasures[i];
                  InitDl5Response initDL5Response = await this.ParseMisura2(category, sessionId, selectedSession, m, maxTimeStamps[i]);
                  if (initDL5Response?.Dl5 != null)
                  {
                    ret = initDL5Response.Dl5;
                    maxTimeStamps[i] = initDL5Response.MaxTimeStamp;
                    // The period comes from the first config entry through dynamic access, so its
                    // type is resolved at run time.
                    dynamic measurePeriod = (m.config as dynamic)[0]["period"];
                    if (measurePeriod < period)
                    {
                      period = (int) measurePeriod;
                      indexMinPeriod = i;
                    }
                  }
                }
              }
              if (sound.sampleSingleMeasures?.Count > 0)
              {
                if (maxTimeStamps.Length == 0)
                  maxTimeStamps = new DateTime[sound.sampleSingleMeasures.Count];
                for (i = 0; i < sound.sampleSingleMeasures.Count; ++i)
                {
                  SoundSampleMeasure m = sound.sampleSingleMeasures[i];
                  InitDl5Response initDl5 = await this.ParseMisura2(category, sessionId, selectedSession, m, maxTimeStamps[i]);
                  if (initDl5?.Dl5 != null)
                  {
                    ret = initDl5.Dl5;
                    maxTimeStamps[i] = initDl5.MaxTimeStamp;
                    dynamic measurePeriod = (m.config as dynamic)[0]["period"];
                    if (measurePeriod < period)
                    {
                      period = (int) measurePeriod;
                      indexMinPeriod = i;
                    }
                  }
                }
              }
              if (sound.timeOctaveMeasures?.Count > 0)
              {
                if (maxTimeStamps.Length == 0)
                  maxTimeStamps = new DateTime[sound.timeOctaveMeasures.Count];
                for (i = 0; i < sound.timeOctaveMeasures.Count; ++i)
                {
                  SoundTimeMeasure m = sound.timeOctaveMeasures[i];
                  // Here the period is read before parsing, so it is looked up even when the parse
                  // yields no Dl5.
                  dynamic tempPeriod = (m.config as dynamic)[0]["period"];
                  InitDl5Response initDl5 = await this.ParseMisura2(category, sessionId, selectedSession, m, maxTimeStamps[i]);
                  if (initDl5?.Dl5 != null)
                  {
                    ret = initDl5.Dl5;
                    maxTimeStamps[i] = initDl5.MaxTimeStamp;
                    if (tempPeriod < period)
                    {
                      period = (int) tempPeriod;
                      indexMinPeriod = i;
                    }
                  }
                }
              }
              if (sound.timeThirdOctaveMeasures?.Count > 0)
              {
                if (maxTimeStamps.Length == 0)
                  maxTimeStamps = new DateTime[sound.timeThirdOctaveMeasures.Count];
                for (i = 0; i < sound.timeThirdOctaveMeasures.Count; ++i)
                {
                  SoundTimeMeasure m = sound.timeThirdOctaveMeasures[i];
                  dynamic tempPeriod = (m.config as dynamic)[0]["period"];
                  InitDl5Response initDl5 = await this.ParseMisura2(category, sessionId, selectedSession, m, maxTimeStamps[i]);
                  if (initDl5?.Dl5 != null)
                  {
                    ret = initDl5.Dl5;
                    if (tempPeriod < period)
                    {
                      period = (int) tempPeriod;
                      indexMinPeriod = i;
                    }
                    maxTimeStamps[i] = initDl5.MaxTimeStamp;
                  }
                }
              }
              if (ret != null)
              {
                if (category is SoundTimeMeasure)
                {
                  // For time measures the next window starts one tick after the latest timestamp
                  // of the shortest-period measure.
                  DateTime end1 = new DateTime(maxTimeStamps[indexMinPeriod].Ticks, DateTimeKind.Unspecified);
                  lastTimestamp = end1.DateTimeToUnixTimeStamp();
                  start = (end1 + TimeSpan.FromTicks(1L)).DateTimeToUnixTimeStamp();
                }
                else
                {
                  // Other categories advance by pointlimit per chunk from the initial start: with
                  // initial=0 and pointlimit=200, chunk 0 gives start=200 and chunk 1 gives 400,
                  // and the loop stops once start passes end.
                  start = initial + (chunk + 1) * pointlimit;
                  if (start > end)
                    break;
                }
              }
            }
            // Counts every query sent, including those whose response had no session data.
            ++chunk;
          }
          else
            break;
        }
        while (ret != null && ret != null && lastTimestamp + (long) period < end);
      }
      catch (Exception ex)
      {
        // Any exception discards partial results: the error is logged and null is returned.
        ret = null;
        BaseLogged.log.Error("", ex);
      }
      return ret;
    }
  }
}
