/*
 * Turns time-series sound measurements (single values, octave bands and third-octave bands) into a
 * Dl5 container, reading them either from a session object or from GraphQL response slices. Band
 * values are converted from pascal to dB through FunzioniMatematiche, and slice timestamps are
 * shifted by the offset of the configured TimeZone. The Parse methods are called once per slice
 * with index i: slice 0 replaces the Dl5 measure block, and later slices are appended to it. They
 * then fill the Dl5 time range and session and workspace metadata, and register the Dl5 in
 * Misurazioni under the session id. DeserializeMeasure2 turns the JSON array of each slice into
 * config and value arrays.
 */
using GraphQL;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using MiriLia.NsUtility;
using System.Linq;
using System.Data;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using System.IO;
using Raven.Client.Documents;
using Newtonsoft.Json.Linq;



namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        /// <summary>
        /// Rebuilds the third-octave block from session.timeThirdOctaveMeasures: one config slot
        /// per measure, and one flat value array that holds the rows of every measure one after
        /// another.
        /// </summary>
        private Dl5 SetDl5TOctaveMeasure(Dl5 ret, SoundSession2 session)
        {
            var thirdOctaveMeasures = session.timeThirdOctaveMeasures;
            ret.thirdOctaveMeasures ??= new Thirdoctavemeasures();

            ret.thirdOctaveMeasures.config = new OctaveMeasureConfig[thirdOctaveMeasures.Count];
            // The value array is sized to the total row count, and index holds the start offset of
            // the current measure; for measures with 3 and 4 rows the array has 7 slots, and the
            // second measure writes slots 3 to 6.
            long totalValues = thirdOctaveMeasures.Sum(m => m.values.Count);
            ret.thirdOctaveMeasures.values = new ThirdOctaveMeasureValue[totalValues];
            int index = 0;

            for (var i = 0; i < thirdOctaveMeasures.Count; i++)
            {
                var single = thirdOctaveMeasures[i];
                try
                {
                    // A config that does not deserialize as one object throws; the exception is
                    // only logged and slot i stays null, so the array fallback below gets its
                    // turn.
                    ret.thirdOctaveMeasures.config[i] = single.config.ToObject<OctaveMeasureConfig>();
                }
                catch (Exception ex) { Log.Error(ex); }

                // If the config could not be read as a single object, it is read as an array, and
                // the first element of that array fills slot i.
                if (ret.thirdOctaveMeasures.config[i] is null)
                {
                    var configs = single.config.ToObject<OctaveMeasureConfig[]>();
                    ret.thirdOctaveMeasures.config[i] = configs?.FirstOrDefault();
                }

                for (var j = 0; j < single.values.Count; j++)
                {
                    JObject? row = single.values[j] as JObject;
                    // A row that is not a JSON object, or has no timestamp, or has no entry under
                    // the config's measureId, leaves its slot in values as null.
                    if (row is not null && row["timestamp"]!= null && row[ret.thirdOctaveMeasures.config[i].measureId] != null)
                    {
                        var oldValues = row[ret.thirdOctaveMeasures.config[i].measureId];

                        // The band list under measureId is cast to nullable doubles and converted
                        // to dB by PascalToDB2 with factor 1; the timestamp is parsed as a long
                        // from its text form.
                        ret.thirdOctaveMeasures.values[index + j] = new ThirdOctaveMeasureValue
                        {
                            data = new Dictionary<string, List<double?>>
                            {
                                {
                                    ret.thirdOctaveMeasures.config[i].measureId, FunzioniMatematiche.PascalToDB2(
                                        oldValues.ToList().ConvertAll(v =>
                                        {
                                            return (double?)v;
                                        }), 1)
                                }
                            },
                            timestamp = long.Parse(row["timestamp"].ToString())
                        };
                    }
                }


                // The offset grows by the full row count of the measure, skipped rows included, so
                // each measure keeps its own block of slots.
                index += single.values.Count;
            }
            return ret;
        }

        /// <summary>
        /// Fills the octave block from session.timeOctaveMeasures, using config slot 0 only; it
        /// creates a one-slot config array when there is none. Each loop pass overwrites config[0]
        /// and replaces the values array, so after the loop only the last measure's config and rows
        /// remain.
        /// </summary>
        private Dl5 SetDl5OctaveMeasure(Dl5 ret, SoundSession2 session)
        {
            var octaveMeasures = session.timeOctaveMeasures;
            ret.octaveMeasures ??= new Octavemeasures();
            if (ret.octaveMeasures.config is null || ret.octaveMeasures.config.Length == 0) ret.octaveMeasures.config = new OctaveMeasureConfig[1];
             for (var i = 0; i < octaveMeasures.Count; i++)
            {
                var single = octaveMeasures[i];
                ret.octaveMeasures.config[0] = single.config.ToObject<OctaveMeasureConfig>();

                AdjustLabelOctaveMeasure(ret.octaveMeasures.config[0]);

                ret.octaveMeasures.values = new OctaveMeasureValue[single.values.Count];
                for (var j = 0; j < single.values.Count; j++)
                {
                    JObject? row = single.values[j] as JObject;
                    // Rows without a timestamp or without the measureId entry leave their slot
                    // null, as in the third-octave version.
                    if (row is not null && row["timestamp"] != null && row[ret.octaveMeasures.config[0].measureId] != null)
                    {
                        JToken? oldValues = row[ret.octaveMeasures.config[0].measureId];
                        if (oldValues is not null)
                        {
                            ret.octaveMeasures.values[j] = new OctaveMeasureValue
                            {
                                data = new Dictionary<string, List<double?>>
                                {
                                                {
                                                    ret.octaveMeasures.config[0].measureId, FunzioniMatematiche.PascalToDB2(
                                                        oldValues.ToList().ConvertAll(v =>
                                                        {
                                                            return (double?)v;
                                                        }), 1)
                                                }
                                },
                                timestamp = long.Parse(row["timestamp"].ToString())
                            };
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads single-measure samples from reader. When it gets at least one sample, it reads the
        /// configs from readerConfig and builds time-stamped values, then hands them to
        /// PrepareDl5SingleMeasure and returns that method's result. With no samples it returns
        /// DateTime.MinValue.
        /// </summary>
        private DateTime DeserializeSingleSampleMeasure(Dl5 dl5, JsonSerializer serializer, StringReader reader, StringReader readerConfig, SoundMeasure measure)
        {
            SingleMeasureSampleValue[] sampleValues = serializer.Deserialize<SingleMeasureSampleValue[]>(new JsonTextReader(reader));

            DateTime ret = DateTime.MinValue;

            if (sampleValues is not null && sampleValues.Length != 0)
            {
                SingleMeasureConfig[]? config = serializer.Deserialize<SingleMeasureConfig[]>(new JsonTextReader(readerConfig));
                SingleMeasureValue[] values = new SingleMeasureValue[sampleValues.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    SingleMeasureSampleValue sampleValue = sampleValues[i];
                    values[i] = new SingleMeasureValue
                    {
                        data = sampleValue.data.Where(pair => pair.Key != "status" && pair.Key != "marker" && pair.Key != "overload").ToDictionary(pair => pair.Key, pair => (double?)pair.Value),
                        timestamp = DateStart.AddMilliseconds(config[0].period * sampleValue.sample).DateTimeToUnixTimeStamp(),

                    };
                }
                ret = PrepareDl5SingleMeasure(dl5, serializer, reader, measure, values, config);
            }
            return ret;
        }

        /// <summary>
        /// Shifts millisecond Unix timestamps from UTC to TimeZone, in place. One offset, taken at
        /// the first entry's time, is added to every entry; an offset of +2 h adds 7,200,000.
        /// Nothing changes when TimeZone is null, the array is empty, or its first entry is null.
        /// </summary>
        private void ConvertToLocal(IMeasureValue[] temp)
        {
            if (TimeZone is not null && temp is not null && temp.Length != 0 && temp[0] is not null)
            {
                var offset = Convert.ToInt64(TimeZone.GetUtcOffset(temp[0].timestamp.UnixTimeStampToDateTime()).TotalMilliseconds);
                for (var i = 0; i < temp.Length; i++)
                    temp[i].timestamp += offset;
            }
        }

        /// <summary>
        /// Fills gaps in each data list from the previous element, which has already been filled; a
        /// gap at position 0 becomes 0. For example, [null, 3, null] becomes [0, 3, 3].
        /// </summary>
        private void NormalizeValues(IMeasureMultipleValue[] temp)
        {
            for (int i = 0; i < temp.Length; i++)
            {
                foreach (var key in temp[i].data.Keys)
                {
                    for (var j = 0; j < temp[i].data[key].Count; j++)
                        temp[i].data[key][j] = temp[i].data[key][j] is not null ? temp[i].data[key][j] : j > 0 ? temp[i].data[key][j - 1] : 0;
                }
            }
        }

        /// <summary>
        /// Converts each non-null single value from pascal to dB with PascalToDb and factor 1; null
        /// values stay null, and values whose data dictionary is null are skipped.
        /// </summary>
        private void ConvertToDB(SingleMeasureValue[] temp)
        {
            foreach (SingleMeasureValue value in temp)
            {
                if (value.data is not null)
                {
                    foreach (string key in value.data.Keys)
                    {
                        value.data[key] = value.data[key] is not null ? FunzioniMatematiche.PascalToDb((double)value.data[key], 1) : value.data[key];
                    }
                }
            }
        }

        /// <summary>
        /// Converts every band list in place with PascalToDB2 and returns the same array it was
        /// given.
        /// </summary>
        private IMeasureMultipleValue[] ConvertToDB(IMeasureMultipleValue[] values)
        { 
            foreach (var value in values)
            {
                foreach (string key in value.data.Keys)
                {
                      value.data[key] = FunzioniMatematiche.PascalToDB2(value.data[key], 1);
                }
            }
            return values;
        }

        /// <summary>
        /// Handles one slice of timeSingleMeasures. Nothing happens unless values were deserialized
        /// and a workspace is selected.
        /// </summary>
        private void ParseTimeSingleMeasure(Dl5 dl5, int i, GraphQLResponse<JObject> slice,  SoundSession selectedSession)
        {
            Singlemeasures? singlemeasures = DeserializeMeasure2< Singlemeasures, SingleMeasureConfig, SingleMeasureValue > (slice.Data["viewer"]["workspace"]["soundSession"]["timeSingleMeasures"]);

            if (singlemeasures is not null && singlemeasures.values is not null)
            {
                Singlemeasures p = singlemeasures;

                if (this.SelectedWorkspace is not null)
                {
                    // adjust    ..... with timezone
                    ConvertToLocal(p.values);

                    //Adjust db prepare pascal to db
                    ConvertToDB(p.values);

                    // Slice 0 replaces dl5.singleMeasures. Later slices are appended and the whole
                    // list is sorted again by timestamp. Only the new slice p went through the
                    // time-zone and dB conversion above, so rows merged earlier are not converted
                    // twice.
                    if (i == 0)
                    {
                        dl5.singleMeasures = p;
                    }
                    else
                    {
                        var v = dl5.singleMeasures.values.ToList();
                        v.AddRange(p.values);
                        v.Sort(delegate (SingleMeasureValue a, SingleMeasureValue b)
                        {
                            return a.timestamp.CompareTo(b.timestamp);
                        });
                        dl5.singleMeasures.values = v.ToArray();
                    }

                    // After the sort, the first and last rows give the time range of the Dl5.
                    var end = dl5.singleMeasures.values.Length - 1;
                    dl5.minTimestamp = dl5.singleMeasures.values[0].timestamp.UnixTimeStampToDateTime();
                    dl5.maxTimestamp = dl5.singleMeasures.values[end].timestamp.UnixTimeStampToDateTime();
                    dl5.name = selectedSession.name;
                    dl5.timezone = selectedSession.timezone;
                    dl5.File = selectedSession.source;
                    dl5.Workspace = SelectedWorkspace.name;
                    dl5.WorkspaceId = SelectedWorkspace.id;
                    dl5.createdAt = selectedSession.createdAt;

                    var sessionId = selectedSession.id;
                    // On the first store the whole dl5 goes into Misurazioni. When the session id
                    // is already there, only that entry's singleMeasures is replaced, and its
                    // other fields stay as they were.
                    if (!Misurazioni.TryAdd(sessionId, dl5))
                    {
                        Misurazioni[sessionId].singleMeasures = dl5.singleMeasures;
                    }
                }
            }
        }

        /// <summary>
        /// Merges every element of a JSON array into one new T, so the result is never null. For an
        /// empty array, config and values stay as new T() leaves them. Element 0 sets the arrays;
        /// each later element appends its configs and values, and the values are sorted again by
        /// timestamp.
        /// </summary>
        private T DeserializeMeasure2<T, T1, T2>(JToken token ) where T : TimeMeasureBase<T1, T2>, new() where T1 : IMeasureConfig, new() where T2 : IMeasureValue
            {
                T ret = new T();

                 for ( int i = 0; i < token.Count(); i++)
                 {
                 JToken single = token[i];

                T1[] config = DeserializeMeasureConfig2<T1>(single["config"]);
                T2[] values = DeserializeMeasureValues2<T2>(single["values"].ToString());
                if (i == 0)
                {
                    ret.config = config;
                    ret.values = values;
                }
                else
                {
                    var c = ret.config.ToList();
                    c.AddRange(config);
                    ret.config = c.ToArray();
                    var v = ret.values.ToList();
                    v.AddRange(values);
                    // List.Sort is not stable, so rows with equal timestamps may swap their
                    // relative order.
                    v.Sort((T2 x, T2 y) => x.timestamp.CompareTo(y.timestamp));

                    ret.values = v.ToArray();
                }
                 }
                return ret;
            }

            private T[] DeserializeMeasureValues2<T>(string json)
            {
                return JsonConvert.DeserializeObject<T[]>(json);
            }

        /// <summary>
        /// Makes one T per element of configs and lets each T fill itself through FromJObject. An
        /// element that is not a JSON object is passed to FromJObject as null.
        /// </summary>
        private T[] DeserializeMeasureConfig2<T>(JToken configs) where T : IMeasureConfig, new()
        {
            T[] ret = new T[configs.Count()];
            for (int i = 0; i < configs.Count(); i++)
            {
                ret[i] = new T();
                ret[i].FromJObject(configs[i] as JObject);  
            }
            return ret;
        }

        /// <summary>
        /// Handles one slice of timeThirdOctaveMeasures. It runs only when dl5.thirdOctaveMeasures
        /// is already set and a workspace is selected. Unlike the single-measure path, later slices
        /// are appended without sorting, and the conversions run after the merge on the slice's own
        /// values p.values.
        /// </summary>
        private void ParseTimeThirdOctaveMeasure(Dl5 dl5, int i, GraphQLResponse<JObject> slice,  SoundSession selectedSession)
        {
            Thirdoctavemeasures? thirdoctavemeasures = DeserializeMeasure2<Thirdoctavemeasures, OctaveMeasureConfig, ThirdOctaveMeasureValue>(slice.Data["viewer"]["workspace"]["soundSession"]["timeThirdOctaveMeasures"]);

            if (thirdoctavemeasures is not null)
            {
                var p = thirdoctavemeasures;
    
                if (dl5.thirdOctaveMeasures is not null && this.SelectedWorkspace is not null)
                {
                    if (i == 0)
                    {
                        dl5.thirdOctaveMeasures = p;
                    }
                    else
                    {
                        var v = dl5.thirdOctaveMeasures.values.ToList();
                        v.AddRange(p.values);
                        dl5.thirdOctaveMeasures.values = v.ToArray();
                    }

                    // adjust    ..... with timezone
                    ConvertToLocal(p.values);

                    ConvertToDB(p.values);

                    // Without a sort, the range comes from the first and last rows in arrival
                    // order.
                    var end = dl5.thirdOctaveMeasures.values.Length - 1;
                    dl5.minTimestamp = dl5.thirdOctaveMeasures.values[0].timestamp.UnixTimeStampToDateTime();
                    dl5.maxTimestamp = dl5.thirdOctaveMeasures.values[end].timestamp.UnixTimeStampToDateTime();
                    dl5.name = selectedSession.name;
                    dl5.timezone = selectedSession.timezone;
                    dl5.File = selectedSession.source;
                    dl5.Workspace = SelectedWorkspace.name;
                    dl5.WorkspaceId = SelectedWorkspace.id;

                    dl5.createdAt = selectedSession.createdAt;

                    var sessionId = selectedSession.id;
                    if (!Misurazioni.TryAdd(sessionId, dl5))
                    {
                        Misurazioni[sessionId].thirdOctaveMeasures = dl5.thirdOctaveMeasures;
                    }
                }
            }
        }

        /// <summary>
        /// Same steps as the third-octave version, but reads the octaveMeasure field of the slice
        /// and updates dl5.octaveMeasures.
        /// </summary>
        private void ParseTimeOctaveMeasure(Dl5 dl5, int i, GraphQLResponse<JObject> slice,  SoundSession selectedSession)
        {
            Octavemeasures? octavemeasures = DeserializeMeasure2<Octavemeasures, OctaveMeasureConfig, OctaveMeasureValue>(slice.Data["viewer"]["workspace"]["soundSession"]["octaveMeasure"]);
 
            if (octavemeasures is not null)
            {
                var p = octavemeasures;

                if (dl5.octaveMeasures is not null && this.SelectedWorkspace is not null)
                {
                    if (i == 0)
                    {
                        dl5.octaveMeasures = p;
                    }
                    else
                    {
                        var v = dl5.octaveMeasures.values.ToList();
                        v.AddRange(p.values);
                        dl5.octaveMeasures.values = v.ToArray();
                    }

                    // adjust    ..... with timezone
                    ConvertToLocal(p.values);

                    ConvertToDB(p.values);

                    var end = dl5.octaveMeasures.values.Length - 1;
                    dl5.minTimestamp = dl5.octaveMeasures.values[0].timestamp.UnixTimeStampToDateTime();
                    dl5.maxTimestamp = dl5.octaveMeasures.values[end].timestamp.UnixTimeStampToDateTime();
                    dl5.name = selectedSession.name;
                    dl5.timezone = selectedSession.timezone;
                    dl5.File = selectedSession.source;
                    dl5.Workspace = SelectedWorkspace.name;
                    dl5.WorkspaceId = SelectedWorkspace.id;

                    dl5.createdAt = selectedSession.createdAt;

                    var sessionId = selectedSession.id;
                    if (!Misurazioni.TryAdd(sessionId, dl5))
                    {
                        Misurazioni[sessionId].octaveMeasures = dl5.octaveMeasures;
                    }
                }
            }
        }

        public EsitoLogin Tick()
        {
            // Always returns EsitoLogin.Generico; the method has no other effect.
            return EsitoLogin.Generico;
        }

        public bool ModalitàMonoutente(bool isMonoUtente)
        {
            // The argument is ignored and the result is always true.
            return true;
        }

        #region Eventi
        /// <summary>
        /// The null! initializer only silences the nullable warning. These callbacks stay null
        /// until a handler is assigned, so invoking one before that throws NullReferenceException.
        /// </summary>
        public Action<long, SoundMeasure, DateTime, DateTime> TimestampDownloaded { get; set; } = null!;

        public Action<DateTime, String, DateTime> ChunkDownloaded { get; set; } = null!;

        public Action<DateTime, DateTime, int, String, String> MeasureDownloaded { get; set; } = null!;

        public Action EndDownload { get; set; } = null!;
        #endregion



        /// <summary>
        /// Static, so all NoiseStudioConnection instances share this one list.
        /// </summary>
        private static List<string> _folderToDelete = new List<string>();
    }
}
