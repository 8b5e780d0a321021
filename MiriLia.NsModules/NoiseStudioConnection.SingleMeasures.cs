/*
 * Parses JSON batches of measurement data and appends them to the matching collections of a `Dl5`
 * log, returning the timestamp of the last value handled. Event, third-octave, statistics and
 * time-statistics batches are parsed together with their config, keyed by the config label and
 * appended. Single-measure rows are split into global, report and plain categories by their config
 * and by which rows carry each measure id, then merged category by category. FFT and
 * single-measure merges both take the shared `lockMeasureAdd` lock while they extend existing
 * arrays.
 */
using System.Data;
using System.Diagnostics;
using System.Data.SqlTypes;
using System.Collections.Concurrent;
using System.Linq;
using DataTable = System.Data.DataTable;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using System;
using Raven.Client.Documents.Queries.TimeSeries;
using MiriLia.NsModules.Model.GraphQLCodeGen;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json.Serialization;
using Raven.Client.Documents;
using MessagePack;
using System.Runtime.ExceptionServices;

namespace MiriLia.NsModules;
public partial class NoiseStudioConnection : BaseLogged
{

    #region DeserializeEvent

    /// <summary>
    /// Unlike the event merges, this drops incoming values whose `Timestamp` is already stored
    /// under the same label. It returns the last stored timestamp even when nothing new was added.
    /// </summary>
    private DateTime DeserializeTimeStatistics(string json, Dl5 dl5, string jsonConfig, SoundMeasure measure, long maxMeasureTimeStamp)
    {
        log.Debug("Begin");
        DateTime ret = DateTime.MinValue;
        try
        {
            var config = JsonConvert.DeserializeObject<StatisticsEventConfig[]>(jsonConfig);
            var tempStatisticsTime = JsonConvert.DeserializeObject<TimeStatisticsValue[]>(json);

            if (config != null && config.Length == 1 && tempStatisticsTime != null && tempStatisticsTime.Length > 0)
            {
                var name = config[0].label;
                if (!dl5.StatisticsTime.ContainsKey(name))
                    dl5.StatisticsTime.Add(name, new StatisticsTime() { config = config, values = new TimeStatisticsValue[0] });

                var values = dl5.StatisticsTime[name].values;

                // Example: stored timestamps are 10 and 20, and the incoming ones are 20 and 30.
                // Only 30 is appended, and 30 is returned. With incoming 20 alone, nothing is
                // appended and 20 is returned. Duplicates inside the incoming batch itself are not
                // removed.
                tempStatisticsTime = tempStatisticsTime.Where(v => !dl5.StatisticsTime[name].values.Select(v2 => v2.Timestamp).Contains(v.Timestamp)).ToArray();
                if (tempStatisticsTime.Length > 0)
                {
                    Array.Resize(ref values, dl5.StatisticsTime[name].values.Length + tempStatisticsTime.Length);
                    tempStatisticsTime.CopyTo(values, dl5.StatisticsTime[name].values.Length);
                    dl5.StatisticsTime[name].values = values;
                }

                ret = values.Last().Timestamp.UnixTimeStampToDateTime(_timeZoneId);
            }
        }
        catch (Exception e)
        {
            log.Error(e);
        }
        log.Debug("End");
        return ret;
    }
    #endregion DeserializeEvent

    #region PrepareDl5

    /// <summary>
    /// Splits one batch of single-measure rows into global, report and plain measures and merges
    /// each into its own `dl5` collection. When `temp` is empty, or the config cannot be read, the
    /// result is `DateTime.MinValue` and `dl5` is left alone.
    /// </summary>
    private DateTime PrepareDl5SingleMeasure( Dl5 dl5,JsonSerializer serializer, StringReader readerConfig, SoundMeasure measure, SingleMeasureValue[] temp, SingleMeasureConfig[] configSample = null)
    {
        var ret = DateTime.MinValue;
        if (temp.Length > 0)
        {
            ConvertToLocal(temp);

            // A config passed in by the caller wins; only without one is `readerConfig` read.
            var config = configSample ?? serializer.Deserialize<SingleMeasureConfig[]>(new JsonTextReader(readerConfig));
            if (config != null)
            {
                ConvertToDB(temp);

                JArray innerArray = measure.config;
                var reports = config.Where(config => IsReport(config, temp)).ToArray();
                // Plain measures are everything that is neither global nor report. `Except` also
                // drops repeated config entries.
                var singles = config.Except(config.Where(config => IsGlobal(config, temp))).ToArray();
                singles = singles.Except(reports).ToArray();
                var lastTimestamp = DateTime.MinValue;
                // All three calls share `lastTimestamp`. A call with an empty category leaves it
                // unchanged, so it ends up holding the timestamp from the last non-empty category,
                // in the order globals, reports, singles.
                dl5.globalMeasures = GetSingleMeasuresCategorized(dl5, temp, config.Where(config => IsGlobal(config, temp)).ToArray(), ref lastTimestamp,
                    dl5.globalMeasures);
                dl5.reportMeasures = GetSingleMeasuresCategorized(dl5, temp, reports,
                    ref lastTimestamp,
                    dl5.reportMeasures);
                dl5.singleMeasures = GetSingleMeasuresCategorized(dl5, temp, singles,
                    ref lastTimestamp,
                    dl5.singleMeasures);
                // Since `ret` is still `MinValue` here, this always takes `lastTimestamp`.
                ret = (ret > lastTimestamp ? ret : lastTimestamp);
            }
        }

        return ret;
    }

    /// <summary>
    /// The cloud measure id is stamped onto the config only when there is exactly one config entry.
    /// </summary>
    private DateTime DeserializeFFTMeasure(string json, Dl5 dl5, string jsonConfig, SoundMeasure measure, long maxMeasureTimeStamp)
    {
        var temp = JsonConvert.DeserializeObject<OctaveMeasureValue[]>(json);
        var tempConfig = JsonConvert.DeserializeObject<OctaveMeasureConfig[]>(jsonConfig);
        if (tempConfig != null && tempConfig.Length == 1)
            tempConfig[0].CloudMeasureId = measure.id;
        return PrepareFFTMeasure(dl5, maxMeasureTimeStamp, temp, tempConfig);
    }

    /// <summary>
    /// Values go through `ConvertToLocal`, `NormalizeValues` and `ConvertToDB` in that order before
    /// they are stored. The first batch is stored whole, with no timestamp filter. Later batches
    /// are filtered and appended under `lockMeasureAdd`.
    /// </summary>
    private DateTime PrepareFFTMeasure(Dl5 dl5, long maxMeasureTimeStamp, OctaveMeasureValue[] temp, OctaveMeasureConfig[] tempConfig)
    {
        var ret = DateTime.MinValue;

        if (temp.Length > 0)
        {
            ConvertToLocal(temp);
            NormalizeValues(temp);
            ConvertToDB(temp);

            lock (lockMeasureAdd)
            if (dl5.FFTMeasures == null)
            {
                dl5.FFTMeasures = new FFTmeasures() { config = tempConfig, values = temp };
            }
            else
            {
                lock (lockMeasureAdd)
                {
                    // Only values strictly newer than `maxMeasureTimeStamp` are kept. Example:
                    // with a maximum of 1000, incoming 900, 1000 and 1100 keep only 1100. The
                    // config is merged only when at least one value survives.
                    var values = temp.Where(v => v.timestamp > maxMeasureTimeStamp).ToArray();
                    if (values.Length > 0)
                    {
                        var old = dl5.FFTMeasures.values;
                        var config = dl5.FFTMeasures.config;
                        dl5.FFTMeasures.config = config.Union(tempConfig, new OctaveMeasureConfigComparer())
                            .ToArray();
                        var start = old.Length;
                        Array.Resize(ref old, old.Length + values.Length);
                        values.CopyTo(old, start);
                        dl5.FFTMeasures.values = old;
                    }
                }

            }

            // Uses the last value of the unfiltered batch, so a timestamp comes back even when
            // every value was filtered out.
            ret = (temp.LastOrDefault()?.timestamp ?? 0L).UnixTimeStampToDateTime("");
        }

        return ret;
    }
    /// <summary>
    /// Keeps only the rows that contain at least one of the category's measure ids, then merges
    /// them into `old`. With a null or empty config, `old` is returned unchanged and `lastTimestamp` is
    /// not touched.
    /// </summary>
    private Singlemeasures GetSingleMeasuresCategorized(Dl5 dl5, SingleMeasureValue[] singles, SingleMeasureConfig[] config,
        ref DateTime lastTimestamp,  Singlemeasures old)
    {
        var ret = old;
        if (config?.Length > 0)
        {
            var templSingles = singles.Where(t => config.Any(config => t.data.ContainsKey(config.measureId))).ToArray();
            var last = SetDl5SingleMeasure(templSingles, config, ref ret);
            if (templSingles.Length > 0) lastTimestamp = last;
        }

        return ret; 
    }
    #endregion PrepareDl5

    #region helper
    /// <summary>
    /// A config counts as global only when its type is `GLOBALS`, its step is `CONT`, and exactly
    /// one row holds its measure id. If two rows hold that id, it falls through to the plain
    /// measures.
    /// </summary>
    private bool IsGlobal(SingleMeasureConfig config, SingleMeasureValue[] values)
    {
        return config.MeasurementType == "GLOBALS" && config.MeasurementStep == "CONT" &&
               values.Count(v => v.data?.ContainsKey(config.measureId) ?? false) == 1;
    }
    /// <summary>
    /// The same rule, applied to plain dictionaries that have had their `timestamp` key removed.
    /// </summary>
    private bool IsGlobal(SingleMeasureConfig config, List<Dictionary<string, double?>> values)
    {
        return config.MeasurementType == "GLOBALS" && config.MeasurementStep == "CONT" &&
               values.Count(v => v.ContainsKey(config.measureId)) == 1;
    }
    /// <summary>
    /// A config counts as a report when its type is `REPORTS` and any row holds its measure id.
    /// Since the type differs from `GLOBALS`, a config can never be both global and report.
    /// </summary>
    private bool IsReport(SingleMeasureConfig config, SingleMeasureValue[] values)
    {
        return config.MeasurementType == "REPORTS" && values.Any(v => v.data?.ContainsKey(config.measureId) ?? false);
    }
    
    private bool IsReport(SingleMeasureConfig config, List<Dictionary<string, double?>> values)
    {
        return config.MeasurementType == "REPORTS" && values.Any(v => v.ContainsKey(config.measureId));
    }    

    /// <summary>
    /// With no existing store, the given arrays become the new store. Otherwise, under the shared
    /// lock, the configs are merged through the comparer and all of `temp` is appended, with no
    /// timestamp filter. The result is the last value's timestamp, or timestamp 0 when `temp` is
    /// empty.
    /// </summary>
    private DateTime SetDl5SingleMeasure(SingleMeasureValue[] temp, SingleMeasureConfig[] tempConfig,
        ref Singlemeasures measures)
    {
        tempConfig ??= new SingleMeasureConfig[0];

        lock (lockMeasureAdd)
        if (measures == null)
        {
            measures = new Singlemeasures { config = tempConfig, values = temp };
        }
        else
        {
            lock (lockMeasureAdd)
            {
                var config = measures.config;
                measures.config = config.Union(tempConfig, new SingleMeasureConfigComparer()).ToArray();

                var old = measures.values;
                var start = old.Length;
                Array.Resize(ref old, old.Length + temp.Length);
                temp.CopyTo(old, start);
                measures.values = old;
            }

        }

        return (temp.LastOrDefault()?.timestamp ?? 0L).UnixTimeStampToDateTime("");
    }

    /// <summary>
    /// For each time single-measure group in the session, reads its config and skips the group with
    /// a warning when the config is empty or cannot be read. It then sorts the configs into global,
    /// report and plain sets and merges each into `ret`.
    /// </summary>
    private Dl5 SetDl5SingleMeasure(Dl5 ret, SoundSession2 session)
    {
        Log.Debug("Begin");
        var list = session.timeSingleMeasures;
        for (var i = 0; i < list.Count; i++)
        {
            var measure = list[i];

            List<SingleMeasureConfig> config = DeserializeDynamic<List<SingleMeasureConfig>>(measure.config) ?? new List<SingleMeasureConfig>();

            if (config.Count == 0)
            {
                Log.Warn("timeSingleMeasures.config non deserializzabile");
                continue;
            }

            AdjustLabelSingleMeasure(config);

            // The dictionaries are copied before `timestamp` is removed, so the session's own
            // values stay intact. Removing it means only measure ids are seen by the key checks in
            // `IsGlobal` and `IsReport`.
            var tempValues = measure.values.Select(dict =>
            {
                var copy = new Dictionary<string, double?>(dict);
                copy.Remove("timestamp");
                return copy;
            }).ToList();

            var global = config.Where(config => IsGlobal(config, tempValues)).ToArray();
            var reports = config.Where(config => IsReport(config, tempValues)).ToArray();
            var singles = config.Except(config.Where(config => IsGlobal(config, tempValues)))
                .Except(config.Where(config => IsReport(config, tempValues))).ToArray();
            
            
            // The timestamps are taken in the same order as `tempValues`, so index i of each
            // refers to the same row.
            var timestamps = measure.values.Select(v => v.GetValueOrDefault("timestamp")).ToArray();
            if(timestamps.Select(t => ((long) t!.Value).UnixTimeStampToDateTime("")).Any(t => t < new DateTime(2026,1,24)))
                Trace.WriteLine(ret.File);
            
            
            // Reports go through the same routine as plain measures but into `reportMeasures`.
            // Only globals use the separate global routine.
            if (singles is { Length: > 0 }) ret.singleMeasures = SetDl5SingleMeasureStd(ret, singles, tempValues, timestamps,ret.singleMeasures);
            if (global is { Length: > 0 }) ret.globalMeasures = SetDl5GlobalMeasure(global, tempValues, timestamps,ret.globalMeasures);
            if (reports is { Length: > 0 }) ret.reportMeasures = SetDl5SingleMeasureStd(ret, reports, tempValues,timestamps,ret.reportMeasures);
        }

        Log.Debug("End");
        return ret;
    }
    #endregion helper
}
