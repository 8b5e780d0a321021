/*
 * Builds or updates the cached measurement object for a cloud session from one measure's JSON
 * values and JSON config. InitializeDl5 reuses the object cached per session id, refreshes its
 * session and workspace metadata, then dispatches on the measure kind to a deserializer that fills
 * the matching measure collection and returns that measure's last timestamp. Octave and
 * third-octave data share one pipeline: drop bands with no usable value, call ConvertToLocal,
 * NormalizeValues and ConvertToDB, then either store the arrays or append them under
 * lockMeasureAdd. Sample-indexed variants first turn sample numbers into timestamps from DateStart
 * and the config period, then reuse the time-based pipelines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MiriLia.NsModules.Legacy;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using Dl5 = MiriLia.NsModules.Dl5;
using Octavemeasures = MiriLia.NsModules.Octavemeasures;

namespace MiriLia.NsModules;

public partial class NoiseStudioConnection : BaseLogged
{
    /// <summary>
    /// Returns a response holding the session object and the last timestamp read, or null if any
    /// step throws. Time series are built and downloaded before the session checks, so they are
    /// fetched even when the rest is skipped.
    /// </summary>
    private InitDl5Response InitializeDl5(string json, string jsonConfig, SoundMeasure measure,
        string sessionId, SoundSession selectedSession, long maxMeasureTimeStamp,
        MeasureType measureType, string sourcePosition)
    {
        log.Debug("Begin");
        var response = new InitDl5Response
        {
            Dl5 = new Dl5
            {
                SoundTimeSeries = SetSoundTimeSerie(selectedSession, selectedSession.soundTimeSeries)
            }
        };

        // Checks the SelectedSession property rather than the selectedSession parameter; if either
        // selection is null, the response keeps only the freshly built time series and a default
        // MaxTimeStamp.
        if (SelectedSession != null && SelectedWorkspace != null)
        {
            try
            {
                // The first download for a session id caches the new object; later downloads reuse
                // the cached one so measures accumulate on it, and the time series just built for
                // the new object are then not attached.
                response.Dl5 = Misurazioni.GetOrAdd(sessionId, response.Dl5);

                response.Dl5.id = TempIdToSessionId(sessionId);
                InitStrumentazione(response.Dl5);
                response.Dl5.maxTimestamp = DateTime.MinValue;
                response.Dl5.name = selectedSession.name;
                response.Dl5.timezone = selectedSession.timezone;
                response.Dl5.File = selectedSession.source;
                response.Dl5.Workspace = SelectedWorkspace.name;
                response.Dl5.MeasureType = measureType;
                response.Dl5.Notes = selectedSession.note;
                response.Dl5.WorkspaceId = SelectedWorkspace.id;
                response.Dl5.SourcePosition = sourcePosition ?? string.Empty;

                // The reader-based deserializers consume these readers, while the third-octave,
                // event, FFT and statistics paths parse the raw strings themselves.
                var serializer = JsonSerializer.Create();
                var reader = new StringReader(json);
                var readerConfig = new StringReader(jsonConfig);

                // A kind without a case leaves MaxTimeStamp at its default, so maxTimestamp stays
                // at DateTime.MinValue.
                switch (measure.kind)
                {
                    case SoundTimeSingleMeasure:

                        response.MaxTimeStamp = DeserializeSingleMeasure(response.Dl5, serializer, reader,
                            readerConfig, measure);
                        break;
                    case SoundSampleSingleMeasure:

                        response.MaxTimeStamp = DeserializeSingleSampleMeasure(response.Dl5, serializer, reader,
                            readerConfig, measure);
                        break;
                    case SoundTimeOctaveMeasure:
                        response.MaxTimeStamp = DeserializeOctaveMeasure(json, response.Dl5, serializer, reader,
                            readerConfig, measure);
                        break;
                    case SoundSampleOctaveMeasure:
                        response.MaxTimeStamp = DeserializeOctaveSampleMeasure(response.Dl5, serializer, reader,
                            readerConfig, measure);
                        break;
                    case SoundSampleThirdOctaveMeasure:
                        response.MaxTimeStamp = DeserializeTOctaveSampleMeasure(json, response.Dl5, serializer, reader,
                            readerConfig, measure, maxMeasureTimeStamp);
                        break;
                    case SoundTimeThirdOctaveMeasure:
                        response.MaxTimeStamp =
                            DeserializeTOctaveMeasure(json, response.Dl5, jsonConfig, measure, maxMeasureTimeStamp);
                        break;
                    //aggiunti per NS-Cloud
                    case SoundEventSingleMeasure:
                        response.MaxTimeStamp =
                            DeserializeEventSingle(json, response.Dl5, jsonConfig, measure, maxMeasureTimeStamp);
                        break;
                    case SoundEventThirdOctaveMeasure:
                        response.MaxTimeStamp =
                            DeserializeEventThird(json, response.Dl5, jsonConfig, measure, maxMeasureTimeStamp);
                        break;
                    case SoundEventStatisticsMeasure:
                        response.MaxTimeStamp = DeserializeEventStatistics(json, response.Dl5, jsonConfig, measure,
                            maxMeasureTimeStamp);
                        break;
                    case SoundTimeFFTMeasure:
                        response.MaxTimeStamp = DeserializeFFTMeasure(json, response.Dl5, jsonConfig, measure,
                            maxMeasureTimeStamp);
                        break;
                    case SoundTimeStatisticsMeasure:
                        response.MaxTimeStamp = DeserializeTimeStatistics(json, response.Dl5, jsonConfig, measure,
                            maxMeasureTimeStamp);
                        break;
                }

                if (response.MaxTimeStamp > response.Dl5.maxTimestamp)
                    response.Dl5.maxTimestamp = response.MaxTimeStamp;
            }
            catch (Exception ex)
            {
                // The cached object may already be partly updated when this runs; it stays in
                // Misurazioni while the caller receives null.
                log.Error("", ex);
                response = null;
            }
        }

        log.Debug("End");
        return response;
    }

    /// <summary>
    /// Maps time series to the local model only when every series has values after the download; if
    /// even one of three series is still missing values, an empty list is returned. From and To are
    /// Unix seconds cast to long and converted with _timeZoneId; null attachments become an empty
    /// list.
    /// </summary>
    private List<Dl5SoundTimeSerie> SetSoundTimeSerie(SoundSession src, List<SoundTimeSerie> soundTimeSeries)
    {
        Log.Debug("Begin");
        List<Dl5SoundTimeSerie> r = new();

        var containsSoundTimeSeries = (soundTimeSeries is { Count: > 0 });
        if (containsSoundTimeSeries && (src != null) && (SelectedWorkspace != null))
        {
            // Blocks the calling thread until the download has completed, so values are in place
            // before they are checked below.
            Task.Run(() => DownloadSoundTimeSerieValues(src, soundTimeSeries)).Wait();

            if (soundTimeSeries?.All(c => c.values != null) == true)
                r = soundTimeSeries.Select(sts => new Dl5SoundTimeSerie
                {
                    id = sts.id,
                    name = sts.name,
                    values = sts.values.Select(v =>
                    {
                        var soundTimeSerieValue = new Dl5SoundTimeSerieValue();
                        soundTimeSerieValue.From = ((long)v.from).UnixTimeStampToDateTime(_timeZoneId);
                        soundTimeSerieValue.To = ((long)v.to).UnixTimeStampToDateTime(_timeZoneId);
                        soundTimeSerieValue.attachments = v.attachments
                            ?.Select(a => new Dl5SoundTimeSerieValueAttachment
                            {
                                metadata = new Dl5SoundTimeSerieAttachmentMetadata(a.metadata),
                                name = a.name,
                                url = a.url
                            })
                            .ToList() ?? new();
                        return soundTimeSerieValue;
                    }).ToList()
                }).ToList();
        }

        Log.Debug("End");
        return r;
    }

    /// <summary>
    /// Issues one request for the whole workspace and session, and only when at least one series
    /// lacks values. Values are matched by series id; a series whose id is absent from the result
    /// keeps null values.
    /// </summary>
    private async Task DownloadSoundTimeSerieValues(SoundSession src, List<SoundTimeSerie> soundTimeSeries)
    {
        var containsSoundTimeSeries = (soundTimeSeries is { Count: > 0 });
        if (containsSoundTimeSeries)
        {
            if (SelectedWorkspace != null)
            {
                if (src != null)
                {
                    if (soundTimeSeries.Any(sts => sts.values == null))
                    {
                        var values = await GetSoundTimeSerieValues(SelectedWorkspace.id, src.id);

                        if (values is { Count: > 0 })
                            foreach (var sts in soundTimeSeries)
                                if (values.ContainsKey(sts.id))
                                    sts.values = values[sts.id];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Records the session reference as the model of an instrument of unknown type; nothing is
    /// added when the reference is null or empty.
    /// </summary>
    private void InitStrumentazione(Dl5 dl5)
    {
        if (!string.IsNullOrEmpty(SelectedSession?.reference)
            && !dl5.StrumentiMisurazione.Any(s => s.Strumento == StrumentazioneEnum.Sconosciuto
                                                  && s.Model == SelectedSession.reference))
            dl5.StrumentiMisurazione.Add(new StrumentoMisurazione
            {
                Strumento = StrumentazioneEnum.Sconosciuto,
                Model = SelectedSession.reference
            });
    }

    /// <summary>
    /// The config is tagged with the cloud measure id only when it holds exactly one entry; parsing
    /// uses the raw strings rather than the shared readers.
    /// </summary>
    private DateTime DeserializeTOctaveMeasure(string json, Dl5 dl5, string jsonConfig, SoundMeasure measure,
        long maxMeasureTimeStamp)
    {
        var temp = JsonConvert.DeserializeObject<OctaveMeasureValue[]>(json);
        var tempConfig = JsonConvert.DeserializeObject<OctaveMeasureConfig[]>(jsonConfig);

        if (tempConfig is { Length: 1 })
            tempConfig[0].CloudMeasureId = measure.id;

        return PrepareDl5TOctaveMeasure(dl5, maxMeasureTimeStamp, temp, tempConfig);
    }

    /// <summary>
    /// Only the first config entry drives band filtering. On merge, only values newer than
    /// maxMeasureTimeStamp are appended: with 100 stored values and 60 downloaded, of which 20 are
    /// newer, the array grows to 120. When none are newer, neither values nor config change.
    /// </summary>
    private DateTime PrepareDl5TOctaveMeasure(Dl5 dl5, long maxMeasureTimeStamp, OctaveMeasureValue[] temp,
        OctaveMeasureConfig[] tempConfig)
    {
        var dt = DateTime.MinValue;
        if (temp.Length > 0)
        {
            // Here ConvertToLocal runs before band filtering, whereas the octave pipeline filters
            // first.
            ConvertToLocal(temp);
            var bands = GetBands(temp, tempConfig[0].bands, tempConfig[0].measureId);
            var removed = tempConfig[0].bands.Length - bands.Length;
            if (removed > 0)
                tempConfig[0].bands = bands;
            // Receives the number of dropped bands, so it has to run after GetBands and the config
            // update.
            NormalizeValues(temp, removed);
            ConvertToDB(temp);

            lock (lockMeasureAdd)
                if (dl5.thirdOctaveMeasures == null)
                    dl5.thirdOctaveMeasures = new Octavemeasures { config = tempConfig, values = temp };
                else
                {
                    var addedValues = temp.Where(v => v.timestamp > maxMeasureTimeStamp).ToArray();
                    if (addedValues.Length > 0)
                    {
                        var currValues = dl5.thirdOctaveMeasures.values;
                        var currConfig = dl5.thirdOctaveMeasures.config;
                        dl5.thirdOctaveMeasures.config =
                            currConfig.Union(tempConfig, new OctaveMeasureConfigComparer()).ToArray();
                        var s1 = currValues.Length;
                        Array.Resize(ref currValues, currValues.Length + addedValues.Length);
                        addedValues.CopyTo(currValues, s1);
                        dl5.thirdOctaveMeasures.values = currValues;
                    }
                }

            // Taken from the last element, not the largest timestamp, and converted without the
            // session time zone.
            dt = (temp.LastOrDefault()?.timestamp ?? 0).UnixTimeStampToDateTime();
        }

        return dt;
    }

    /// <summary>
    /// Keeps the config bands that have a non-null, non-NaN value in at least one row; band i is
    /// read at index i of each row's measureId array. With bands [a,b,c], a first row [1,null,NaN]
    /// and a second row [1,2,NaN], it returns [a,b]. With no rows or no config bands, it returns an
    /// empty array.
    /// </summary>
    private string[] GetBands(OctaveMeasureValue[] values, string[] configBands, string measureId)
    {
        List<string> tempBands = new();
        if (values.Length > 0)
            if (configBands.Length > 0)
            {
                for (int i = 0; i < configBands.Length; i++)
                {
                    // The first row is checked first so the whole array is scanned only for bands
                    // that are missing there.
                    if (values[0].data[measureId][i].HasValue
                        && !double.IsNaN(values[0].data[measureId][i] ?? double.NaN))
                        tempBands.Add(configBands[i]);
                    else
                    {
                        log.Warn($"valore non ammesso: {values[0].data[measureId][i]}");
                        // A value missing only in the first row does not drop the band if a later
                        // row has it.
                        if (values.Any(v => v.data[measureId][i].HasValue
                                            && !double.IsNaN(v.data[measureId][i] ?? double.NaN)))
                        {
                            log.Warn("ma presente in altri timestamp");
                            tempBands.Add(configBands[i]);
                        }
                        else
                            log.Warn("e non presente in altri timestamp");
                    }
                }
            }

        return tempBands.ToArray();
    }

    /// <summary>
    /// Reads values and config through the shared serializer; each reader can be consumed only
    /// once.
    /// </summary>
    private DateTime DeserializeOctaveMeasure(string json, Dl5 dl5, JsonSerializer serializer, StringReader reader,
        StringReader readerConfig, SoundMeasure measure)
    {
        var temp = serializer.Deserialize<OctaveMeasureValue[]>(new JsonTextReader(reader));
        var tempConfig = serializer.Deserialize<OctaveMeasureConfig[]>(new JsonTextReader(readerConfig));

        if (tempConfig is { Length: 1 })
            tempConfig[0].CloudMeasureId = measure.id;

        return PrepareDl5OctaveMeasure(dl5, tempConfig, temp);
    }

    /// <summary>
    /// Unlike the third-octave pipeline, appends every downloaded value with no timestamp filter,
    /// and filters bands before ConvertToLocal. Config entries are merged by union under
    /// OctaveMeasureConfigComparer.
    /// </summary>
    private DateTime PrepareDl5OctaveMeasure(Dl5 dl5, OctaveMeasureConfig[] tempConfig, OctaveMeasureValue[] temp)
    {
        var dt = DateTime.MinValue;

        if (temp.Length > 0)
        {
            var bands = GetBands(temp, tempConfig[0].bands, tempConfig[0].measureId);
            var removed = tempConfig[0].bands.Length - bands.Length;
            if (removed > 0)
                tempConfig[0].bands = bands;

            ConvertToLocal(temp);
            NormalizeValues(temp, removed);
            ConvertToDB(temp);

            if (dl5.octaveMeasures == null)
                dl5.octaveMeasures = new Octavemeasures { config = tempConfig, values = temp };
            else
                lock (lockMeasureAdd)
                {
                    var c = dl5.octaveMeasures.config;
                    dl5.octaveMeasures.config = c.Union(tempConfig, new OctaveMeasureConfigComparer()).ToArray();
                    var dls = dl5.octaveMeasures.values;
                    var s1 = dls.Length;
                    Array.Resize(ref dls, dls.Length + temp.Length);
                    temp.CopyTo(dls, s1);
                    dl5.octaveMeasures.values = dls;
                }


            // Last element's timestamp, converted without the session time zone.
            dt = (temp.LastOrDefault()?.timestamp ?? 0).UnixTimeStampToDateTime();
        }

        return dt;
    }

    /// <summary>
    /// Config is read only when there are samples, and every entry is flagged useTimestempAsSpan.
    /// The status, marker and overload keys are dropped from each sample's data. Timestamps are
    /// DateStart plus period times sample number in milliseconds: period 1000 and sample 5 give
    /// DateStart plus 5000 ms.
    /// </summary>
    private DateTime DeserializeOctaveSampleMeasure(Dl5 dl5, JsonSerializer serializer, StringReader reader,
        StringReader readerConfig, SoundMeasure measure)
    {
        var temp = serializer.Deserialize<OctaveMeasureSampleValue[]>(new JsonTextReader(reader));
        var dt = DateTime.MinValue;

        if (temp is { Length: > 0 })
        {
            var tempConfig = serializer.Deserialize<OctaveMeasureConfig[]>(new JsonTextReader(readerConfig));
            if (tempConfig is { Length: > 0 })
                for (var i = 0; i < tempConfig.Length; i++)
                    tempConfig[i].useTimestempAsSpan = true;

            var values = new OctaveMeasureValue[temp.Length];
            for (var i = 0; i < values.Length; i++)
            {
                var sample = temp[i];
                var cur = new OctaveMeasureValue()
                {
                    data = sample.data
                        .Where(pair => pair.Key != "status" && pair.Key != "marker" && pair.Key != "overload")
                        .ToDictionary(pair => pair.Key, pair => pair.Value),
                    timestamp = DateStart.AddMilliseconds(tempConfig[0].period * sample.sample)
                        .DateTimeToUnixTimeStamp()
                };
                values[i] = cur;
            }

            dt = PrepareDl5OctaveMeasure(dl5, tempConfig, values);
        }

        return dt;
    }


    /// <summary>
    /// Same sample-to-timestamp conversion as the octave variant, but the result goes through the
    /// third-octave pipeline, so only samples newer than maxMeasureTimeStamp are appended to an
    /// existing collection.
    /// </summary>
    private DateTime DeserializeTOctaveSampleMeasure(string originalJsonValue, Dl5 dl5, JsonSerializer serializer,
        StringReader reader, StringReader readerConfig, SoundMeasure measure, long maxMeasureTimeStamp)
    {
        var temp = serializer.Deserialize<OctaveMeasureSampleValue[]>(new JsonTextReader(reader));
        var dt = DateTime.MinValue;

        if (temp is { Length: > 0 })
        {
            var tempConfig = serializer.Deserialize<OctaveMeasureConfig[]>(new JsonTextReader(readerConfig));
            for (var i = 0; i < tempConfig.Length; i++)
                tempConfig[i].useTimestempAsSpan = true;

            var values = new OctaveMeasureValue[temp.Length];
            for (var i = 0; i < values.Length; i++)
            {
                var sample = temp[i];
                var cur = new OctaveMeasureValue()
                {
                    data = sample.data
                        .Where(pair => pair.Key != "status" && pair.Key != "marker" && pair.Key != "overload")
                        .ToDictionary(pair => pair.Key, pair => pair.Value),
                    timestamp = DateStart.AddMilliseconds(tempConfig[0].period * sample.sample)
                        .DateTimeToUnixTimeStamp()
                };
                values[i] = cur;
            }

            dt = PrepareDl5TOctaveMeasure(dl5, maxMeasureTimeStamp, values, tempConfig);
        }

        return dt;
    }

    /// <summary>
    /// Returns DateTime.MinValue when the values deserialize to null; otherwise
    /// PrepareDl5SingleMeasure reads the config from the remaining reader.
    /// </summary>
    private DateTime DeserializeSingleMeasure(Dl5 dl5, JsonSerializer serializer, StringReader reader,
        StringReader readerConfig, SoundMeasure measure)
    {
        var temp = serializer.Deserialize<SingleMeasureValue[]>(new JsonTextReader(reader));
        var dt = DateTime.MinValue;

        if (temp != null)
            dt = PrepareDl5SingleMeasure(dl5, serializer, readerConfig, measure, temp, null);

        return dt;
    }
}
