/*
 * Turns measurement JSON from a sound session into arrays stored on a Dl5 object, and fetches
 * time-series values for that session. The Deserialize methods parse value and config JSON, either
 * from strings with JsonConvert or from StringReaders through a shared JsonSerializer. They
 * reshape sample-indexed data into timestamped values and pass them to the Prepare methods, which
 * create or grow the Dl5 arrays under lockMeasureAdd. Event methods append each batch to Events or
 * to dictionaries keyed by config label, logging and swallowing exceptions. SetSoundTimeSerie
 * blocks on DownloadSoundTimeSerieValues, which fills missing values into the same objects before
 * they are mapped.
 */
using MiriLia.NsModules.Legacy;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using MiriLia.NsModules.Ns1;
using MiriLia.RavenDb.Entities;
using GraphQL;
using Newtonsoft.Json;
using System.Linq;
namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        /// <summary>
        /// Maps the session's time series to Dl5SoundTimeSerie after downloading any missing
        /// values. The result is all-or-nothing: if the list is null or empty, if src or
        /// SelectedWorkspace is null, or if any series still has no values after the download, an
        /// empty list is returned.
        /// </summary>
        private List<Dl5SoundTimeSerie> SetSoundTimeSerie(SoundSession src, List<SoundTimeSerie> soundTimeSeries)
        {
            List<Dl5SoundTimeSerie> soundTimeSerie = new();
            if (soundTimeSeries?.Count > 0 && src != null && SelectedWorkspace != null)
            {
                // Task.Run(...).Wait() blocks the caller until the download finishes, because the
                // mapping below reads values that the download writes into these same
                // SoundTimeSerie objects. An exception thrown inside the download surfaces here
                // wrapped in an AggregateException.
                Task.Run(() => DownloadSoundTimeSerieValues(src, soundTimeSeries)).Wait();
                // From and To come from the raw from/to numbers, cast to long and converted in the
                // _timeZoneId zone. A value with no attachments gets an empty list rather than
                // null.
                if(soundTimeSeries?.All(c=>c.values != null)??false)
                    soundTimeSerie = soundTimeSeries.Select(sts => new Dl5SoundTimeSerie()
                {
                    id = sts.id,
                    name = sts.name,
                    values = sts.values.Select(v => new Dl5SoundTimeSerieValue
                    {
                        From = MiriLia.NsUtility.DateTimeExtension.UnixTimeStampToDateTime((long)v.from, _timeZoneId),
                        To = MiriLia.NsUtility.DateTimeExtension.UnixTimeStampToDateTime((long)v.to, _timeZoneId),
                        attachments = v.attachments?.Select(a => new Dl5SoundTimeSerieValueAttachment
                        {
                            metadata = new Dl5SoundTimeSerieAttachmentMetadata(a.metadata),
                            name = a.name,
                            url = a.url,
                        }).ToList() ?? new List<Dl5SoundTimeSerieValueAttachment>()
                    }).ToList()
                }).ToList();
            }
            return soundTimeSerie;
        }

        /// <summary>
        /// Fetches all series values for the session in one call, but only if at least one series
        /// lacks values. It then overwrites every series whose id appears in the returned
        /// dictionary, including series that already had values. Ids that are not returned stay
        /// null, which makes SetSoundTimeSerie return an empty list.
        /// </summary>
        private async Task DownloadSoundTimeSerieValues(SoundSession src, List<SoundTimeSerie> soundTimeSeries)
        {
            if (soundTimeSeries?.Count > 0 && SelectedWorkspace != null && src != null && soundTimeSeries.Any(sts => sts.values == null))
            {
                    var sourceSoundTimeSerieValues = await GetSoundTimeSerieValues(SelectedWorkspace.id, src.id);

                    if (sourceSoundTimeSerieValues?.Count > 0)
                    {
                        foreach (SoundTimeSerie sts in soundTimeSeries)
                        {
                            if (sourceSoundTimeSerieValues.ContainsKey(sts.id))
                                sts.values = sourceSoundTimeSerieValues[sts.id];
                        }
                    }
            }
        }
        /// <summary>
        /// dl5.StrumentiMisurazione must already exist, since it is queried before anything is
        /// added; at most one NC entry is kept per distinct session reference.
        /// </summary>
        private void InitStrumentazione(Dl5 dl5)
        {

            // The session reference is recorded as the instrument model; when it is empty or
            // already recorded, no instrument is added.
            if (!string.IsNullOrEmpty(SelectedSession?.reference)
                && !dl5.StrumentiMisurazione.Any(s => s.Strumento == StrumentazioneEnum.NC && s.Model == SelectedSession.reference))
            {
                dl5.StrumentiMisurazione.Add(new StrumentoMisurazione()
                {
                    Strumento = StrumentazioneEnum.NC,
                    Model = SelectedSession.reference,

                });
            }
        }

        /// <summary>
        /// Parses third-octave values and configs from JSON strings. When there is exactly one
        /// config it is tagged with measure.id; when there are several, none is tagged. The
        /// DateTime returned is the time of the last parsed value, or DateTime.MinValue if there
        /// were none.
        /// </summary>
        private DateTime DeserializeTOctaveMeasure(string json, Dl5 dl5, string jsonConfig, SoundMeasure? measure, long maxMeasureTimeStamp)
        {
            DateTime minMeasureTimeStamp = DateTime.MinValue;
            ThirdOctaveMeasureValue[] temp = JsonConvert.DeserializeObject<ThirdOctaveMeasureValue[]>(json);
            OctaveMeasureConfig[] tempConfig = JsonConvert.DeserializeObject<OctaveMeasureConfig[]>(jsonConfig);
            if (tempConfig != null)
            {
                if (tempConfig.Length == 1)
                {
                    tempConfig[0].CloudMeasureId = measure.id;
                }
            }
            minMeasureTimeStamp = PrepareDl5TOctaveMeasure(dl5, maxMeasureTimeStamp, temp, tempConfig);
            return minMeasureTimeStamp;
        }
        /// <summary>
        /// Stores a third-octave batch on dl5. The first batch is stored whole; later batches add
        /// only values newer than maxMeasureTimeStamp and merge their configs into the existing
        /// ones.
        /// </summary>
        private DateTime PrepareDl5TOctaveMeasure(Dl5 dl5, long maxMeasureTimeStamp, ThirdOctaveMeasureValue[] temp, OctaveMeasureConfig[] tempConfig)
        {
            DateTime dt = DateTime.MinValue;
            if (temp.Length != 0)
            {
                // These three calls run on temp before it is stored and their results are not
                // kept, so dl5 only ever holds values after all three steps.
                ConvertToLocal(temp);
                NormalizeValues(temp);
                ConvertToDB(temp);
                // On first use the batch and its config are stored as they are, with no
                // maxMeasureTimeStamp filter. The inner lock on the same object is re-entered by
                // the same thread, which Monitor allows.
                lock (lockMeasureAdd)
                if (dl5.thirdOctaveMeasures == null)
                    dl5.thirdOctaveMeasures = new Thirdoctavemeasures
                    {
                        config = tempConfig,
                        values = temp
                    };
                else
                {
                    lock (lockMeasureAdd)
                    {
                        // A batch that overlaps stored data adds only its tail. For example, with
                        // maxMeasureTimeStamp 1000 and timestamps 990, 1000, 1010, only 1010 is
                        // appended. If no value is newer, neither the values nor the config
                        // change.
                        var valuesPlus = temp.Where(v => v.timestamp > maxMeasureTimeStamp).ToArray();
                        if (valuesPlus.Length != 0)
                        {
                            var values = dl5.thirdOctaveMeasures.values;
                            var config = dl5.thirdOctaveMeasures.config;
                            // Union keeps the existing configs first and adds only those the
                            // comparer does not match to one already present.
                            dl5.thirdOctaveMeasures.config = config.Union(tempConfig, new OctaveMeasureConfigComparer()).ToArray();
                            int oldLength = values.Length;
                            // Array.Resize allocates a new array and copies the old items into it,
                            // so the assignment back to dl5 is required. For example, 10 stored
                            // values plus 3 new ones give 13, with the new ones at indices 10 to
                            // 12.
                            Array.Resize(ref values, values.Length + valuesPlus.Length);
                            valuesPlus.CopyTo(values, oldLength);
                            dl5.thirdOctaveMeasures.values = values;
                        }
                    }

                }
                // The time comes from the last element of temp, even when that element was
                // filtered out as not newer. It is converted with an empty time zone id, unlike
                // the _timeZoneId used by the time-series and event methods.
                dt = (temp.LastOrDefault()?.timestamp ?? 0L).UnixTimeStampToDateTime("");
            }
            return dt;
        }
        /// <summary>
        /// Reader-based octave variant: values and config are read through the shared serializer
        /// from the two readers, and a single config is tagged with measure.id as in the
        /// third-octave path.
        /// </summary>
        private DateTime DeserializeOctaveMeasure(string json, Dl5 dl5, JsonSerializer serializer, StringReader reader, StringReader readerConfig, SoundMeasure? measure)
        {
            DateTime minMeasureTimeStamp = DateTime.MinValue;
            OctaveMeasureValue[] temp = serializer.Deserialize<OctaveMeasureValue[]>(new JsonTextReader(reader));
            OctaveMeasureConfig[] tempConfig = serializer.Deserialize<OctaveMeasureConfig[]>(new JsonTextReader(readerConfig));
            if (tempConfig != null)
            {
                if (tempConfig.Length == 1)
                {
                    tempConfig[0].CloudMeasureId = measure.id;
                }
            }
            minMeasureTimeStamp = PrepareDl5OctaveMeasure(dl5, tempConfig, temp);
            return minMeasureTimeStamp;
        }
        /// <summary>
        /// Works like the third-octave merge but with no timestamp filter: every value in temp is
        /// appended, so the same batch passed twice is stored twice.
        /// </summary>
        private DateTime PrepareDl5OctaveMeasure(Dl5 dl5, OctaveMeasureConfig[] tempConfig, OctaveMeasureValue[] temp)
        {
            DateTime dt = DateTime.MinValue;
            if (temp.Length != 0)
            {
                ConvertToLocal(temp);
                NormalizeValues(temp);
                ConvertToDB(temp);
                lock (lockMeasureAdd)
                if (dl5.octaveMeasures == null)
                    dl5.octaveMeasures = new Octavemeasures
                    {
                        config = tempConfig,
                        values = temp
                    };
                else
                {
                    lock (lockMeasureAdd)
                    {
                        var config = dl5.octaveMeasures.config;
                        dl5.octaveMeasures.config = config.Union(tempConfig, new OctaveMeasureConfigComparer()).ToArray();
                        var values = dl5.octaveMeasures.values;
                        int oldLength = values.Length;
                        // Grows the stored array by the full batch length; the new values start at
                        // the old length, and the resized array is assigned back below.
                        Array.Resize(ref values, values.Length + temp.Length);
                        temp.CopyTo(values, oldLength);
                        dl5.octaveMeasures.values = values;
                    }
                }
                dt = (temp.LastOrDefault()?.timestamp ?? 0L).UnixTimeStampToDateTime("");
            }
            return dt;
        }
        #region sample
        /// <summary>
        /// Converts sample-indexed octave data into timestamped values. It returns
        /// DateTime.MinValue without touching dl5 when there are no samples or no config. Every
        /// config is marked useTimestempAsSpan, and the first config's period is applied to all
        /// samples. No CloudMeasureId is set on this path.
        /// </summary>
        private DateTime DeserializeOctaveSampleMeasure(Dl5 dl5, JsonSerializer serializer, StringReader reader, StringReader readerConfig, SoundMeasure? measure)
        {
            DateTime minMeasureTimeStamp = DateTime.MinValue;
            var temp = serializer.Deserialize<OctaveMeasureSampleValue[]>(new JsonTextReader(reader));
            if (temp != null && temp.Length != 0)
            {
                var tempConfig = serializer.Deserialize<OctaveMeasureConfig[]>(new JsonTextReader(readerConfig));
                if (tempConfig != null && tempConfig.Length != 0)
                {
                    for (int i = 0; i < tempConfig.Length; i++)
                        tempConfig[i].useTimestempAsSpan = true;
                }
                else
                    return minMeasureTimeStamp;
                var tempValue = new OctaveMeasureValue[temp.Length];
                for (int i = 0; i < tempValue.Length; i++)
                {
                    var s = temp[i];
                    // Drops the status, marker and overload keys. The timestamp is DateStart plus
                    // period × sample milliseconds: with period 1000 and sample 5 it is DateStart
                    // plus 5 seconds, converted to a Unix timestamp.
                    tempValue[i] = new OctaveMeasureValue
                    {
                        data = s.data.Where(pair => pair.Key != "status" && pair.Key != "marker" && pair.Key != "overload").ToDictionary(pair => pair.Key, pair => pair.Value),
                        timestamp = DateStart.AddMilliseconds(tempConfig[0].period * s.sample).DateTimeToUnixTimeStamp()
                    };
                }
                minMeasureTimeStamp = PrepareDl5OctaveMeasure(dl5, tempConfig, tempValue);
            }
            return minMeasureTimeStamp;
        }
        /// <summary>
        /// Third-octave counterpart of the octave sample path. Because it goes through
        /// PrepareDl5TOctaveMeasure, once data exists only samples whose computed timestamp exceeds
        /// maxMeasureTimeStamp are appended.
        /// </summary>
        private DateTime DeserializeTOctaveSampleMeasure(string json, Dl5 dl5, JsonSerializer serializer, StringReader reader, StringReader readerConfig, SoundMeasure? measure, long maxMeasureTimeStamp)
        {
            DateTime minMeasureTimeStamp = DateTime.MinValue;
            var temp = serializer.Deserialize<OctaveMeasureSampleValue[]>(new JsonTextReader(reader));
            if (temp != null && temp.Length != 0)
            {
                var tempConfig = serializer.Deserialize<OctaveMeasureConfig[]>(new JsonTextReader(readerConfig));
                if (tempConfig == null || tempConfig.Length == 0)
                    return minMeasureTimeStamp;
                for (int i = 0; i < tempConfig.Length; i++)
                    tempConfig[i].useTimestempAsSpan = true;
                var tempValue = new ThirdOctaveMeasureValue[temp.Length];
                for (int i = 0; i < tempValue.Length; i++)
                {
                    var s = temp[i];
                    tempValue[i] = new ThirdOctaveMeasureValue()
                    {
                        data = s.data.Where(pair => pair.Key != "status" && pair.Key != "marker" && pair.Key != "overload").ToDictionary(pair => pair.Key, pair => pair.Value),
                        timestamp = DateStart.AddMilliseconds(tempConfig[0].period * s.sample).DateTimeToUnixTimeStamp(),
                    };
                }
                minMeasureTimeStamp = PrepareDl5TOctaveMeasure(dl5, maxMeasureTimeStamp, tempValue, tempConfig);
            }
            return minMeasureTimeStamp;
        }

        #endregion
        #region single
        /// <summary>
        /// Reads only the values here and passes readerConfig along unread, with null as the last
        /// argument. A null array gives DateTime.MinValue; otherwise the result is whatever
        /// PrepareDl5SingleMeasure returns.
        /// </summary>
        private DateTime DeserializeSingleMeasure(Dl5 dl5, JsonSerializer serializer, StringReader reader, StringReader readerConfig, SoundMeasure? measure)
        {
            DateTime minMeasureTimeStamp = DateTime.MinValue;
            var temp = serializer.Deserialize<SingleMeasureValue[]>(new JsonTextReader(reader));
            if (temp != null)
            {
                minMeasureTimeStamp = PrepareDl5SingleMeasure(dl5, serializer, readerConfig, measure, temp, null);
            }
            return minMeasureTimeStamp;
        }
        #endregion

        #region event
        /// <summary>
        /// Appends single-measure events to dl5.Events. Any exception is logged and swallowed, and
        /// DateTime.MinValue is returned.
        /// </summary>
        private DateTime DeserializeEventSingle(string json, Dl5 dl5, string jsonConfig, SoundMeasure? measure, long maxMeasureTimeStamp)
        {
            log.Debug("Begin");
            DateTime minMeasureTimeStamp = DateTime.MinValue;
            try
            {
                var tempConfig = JsonConvert.DeserializeObject<SoundSingleMeasureEventConfig[]>(jsonConfig);
                var tempValue = JsonConvert.DeserializeObject<SoundSingleMeasureEventValue[]>(json);
                // Events is created only on the first call where both arrays parse; configs from
                // later calls are ignored.
                if (dl5.Events == null && tempConfig != null && tempValue != null)
                    dl5.Events = new SoundSingleMeasureEvent()
                    {
                        config = tempConfig,
                        values = new SoundSingleMeasureEventValue[0]
                    };
                if (dl5.Events?.values != null && tempValue != null)
                {
                    var values = dl5.Events.values;
                    Array.Resize(ref values, dl5.Events.values.Length + tempValue.Length);
                    // dl5.Events.values still refers to the old array at this point, so its length
                    // is the offset where the new events start.
                    tempValue.CopyTo(values, dl5.Events.values.Length);
                    dl5.Events.values = values;
                    // Returns the toTimestamp of the last stored event in _timeZoneId. If nothing
                    // has been stored at all, Last() throws and the catch returns
                    // DateTime.MinValue.
                    minMeasureTimeStamp = values.Last().toTimestamp.UnixTimeStampToDateTime(_timeZoneId);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            log.Debug("End");
            return minMeasureTimeStamp;
        }
        /// <summary>
        /// Appends third-octave events grouped by config label. A batch is used only when there is
        /// exactly one config and at least one value.
        /// </summary>
        private DateTime DeserializeEventThird(string json, Dl5 dl5, string jsonConfig, SoundMeasure? measure, long maxMeasureTimeStamp)
        {
            log.Debug("Begin");
            DateTime minMeasureTimeStamp = DateTime.MinValue;
            try
            {
                var tempConfig = JsonConvert.DeserializeObject<SoundThirdOctaveMeasureEventConfig[]>(jsonConfig);
                var tempValue = JsonConvert.DeserializeObject<SoundThirdOctaveMeasureEventValue[]>(json);
                if (tempConfig != null && tempConfig.Length == 1 && tempValue != null && tempValue.Length != 0)
                {
                    // The first batch for a label fixes that entry's config; later batches with
                    // the same label add values but keep the original config.
                    var key = tempConfig[0].label;
                    if (!dl5.ThirdOctaveEvents.ContainsKey(key))
                        dl5.ThirdOctaveEvents.Add(key, new SoundThirdOctaveMeasureEvent()
                        {
                            config = tempConfig,
                            values = new SoundThirdOctaveMeasureEventValue[0]
                        });
                    var values = dl5.ThirdOctaveEvents[key].values;
                    Array.Resize(ref values, dl5.ThirdOctaveEvents[key].values.Length + tempValue.Length);
                    tempValue.CopyTo(values, dl5.ThirdOctaveEvents[key].values.Length);
                    dl5.ThirdOctaveEvents[key].values = values;
                    minMeasureTimeStamp = values.Last().toTimestamp.UnixTimeStampToDateTime(_timeZoneId);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            log.Debug("End");
            return minMeasureTimeStamp;
        }
        /// <summary>
        /// Same per-label append pattern as the third-octave events, applied to
        /// dl5.StatisticsEvents, with the same exactly-one-config and non-empty-values condition.
        /// </summary>
        private DateTime DeserializeEventStatistics(string json, Dl5 dl5, string jsonConfig, SoundMeasure? measure, long maxMeasureTimeStamp)
        {
            log.Debug("Begin");
            DateTime minMeasureTimeStamp = DateTime.MinValue;
            try
            {
                var tempConfig = JsonConvert.DeserializeObject<StatisticsEventConfig[]>(jsonConfig);
                var tempValue = JsonConvert.DeserializeObject<StatisticsEventValue[]>(json);
                if (tempConfig != null && tempConfig.Length == 1 && tempValue != null && tempValue.Length != 0)
                {
                    var key = tempConfig[0].label;
                    if (!dl5.StatisticsEvents.ContainsKey(key))
                        dl5.StatisticsEvents.Add(key, new StatisticsEvent()
                        {
                            config = tempConfig,
                            values = new StatisticsEventValue[0]
                        });
                    var values = dl5.StatisticsEvents[key].values;
                    Array.Resize(ref values, dl5.StatisticsEvents[key].values.Length + tempValue.Length);
                    tempValue.CopyTo(values, dl5.StatisticsEvents[key].values.Length);
                    dl5.StatisticsEvents[key].values = values;
                    // The returned time is the last stored event's toTimestamp for this label,
                    // converted in _timeZoneId.
                    minMeasureTimeStamp = values.Last().toTimestamp.UnixTimeStampToDateTime(_timeZoneId);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            log.Debug("End");
            return minMeasureTimeStamp;
        }

        #endregion
    }
}
