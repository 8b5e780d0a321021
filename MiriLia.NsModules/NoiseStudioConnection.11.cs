/*
 * Builds Dl5 measurement records from sound session data that arrives as either System.Text.Json
 * nodes or Newtonsoft tokens. Octave and third-octave series are copied into Octavemeasures, and
 * their pressure lists are converted to decibels as they are copied. Single-value series from a
 * GraphQL slice are merged by DeserializeMeasure2 into one array sorted by timestamp, shifted to
 * local time, converted to dB, and stored in Misurazioni under the session id. Sample-indexed
 * single values have their timestamps rebuilt from DateStart and the config period. The methods
 * share the instance state TimeZone, DateStart, SelectedWorkspace and Misurazioni.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using log4net;
using System.Collections.Concurrent;
using Raven.Client.Documents;
using NsLegacy.Model;
using System.IO;
using System.Xml.Serialization;
using NoiseStudioCore;
using MessagePack;
using GraphQL;
using System.Text.Json;
using MiriLia.NsUtility;
using MiriLia.NsModules.Core;
using MiriLia.NsModules.OldModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MiriLia.NsRavenDb;
using MiriLia.NsModules.Model;
using System.Net.Http;
using System.Diagnostics.Metrics;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MiriLia.NsModules.GraphQLCodeGen;
using NodaTime;
using static MiriLia.NsUtility.FunzioniMatematiche;
using MathNet.Numerics;
using MiriLia.NsModules.Model.GraphQLCodeGen;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;



namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        #region SoundSession

        /// <summary>
        /// Fills the third-octave block from all the session's series, placing their samples end to
        /// end in one flat values array, with one config entry per series. Samples that fail the
        /// key checks leave null slots. Example: series of 3 and 4 samples give a values array of
        /// 7, and the second series starts at offset 3.
        /// </summary>
        private Dl5 SetDl5TOctaveMeasure(Dl5 ret, SoundSession2 session)
        {
            base.Log.Debug("Begin");
            List<SoundTimeMeasure3> temp = session.timeThirdOctaveMeasures;
            if (ret.thirdOctaveMeasures == null)
            {
                ret.thirdOctaveMeasures = new Octavemeasures();
            }
            ret.thirdOctaveMeasures.config = new OctaveMeasureConfig[temp.Count];
            // The total sample count across all series sizes the flat values array up front.
            int config_lenbgth = temp.Sum(m => m.values.Count);
            ret.thirdOctaveMeasures.values = new OctaveMeasureValue[config_lenbgth];
            // Offset where the current series' samples begin in the flat array; it is advanced
            // after each series.
            int misurazioni = 0;
            // Positions of samples with no usable band are collected here and handed to
            // ManageHoles after the loop.
            List<int> elimina = new List<int>();
            //lo toglie alla fine quindi è proprio da eliminare. Byt this I need to amke sure to eliminazte them all from the parallel array
            for (int i = 0; i < temp.Count; i++)
            {
                SoundTimeMeasure3 item = temp[i];
                try
                {
                    // The config may be a Newtonsoft JArray, a System.Text.Json JsonArray or a
                    // single object. For arrays only the first entry is kept, falling back to an
                    // empty config. Deserialization errors are logged and leave the slot null.
                    if (item.config is JArray)
                    {
                        ret.thirdOctaveMeasures.config[i] = DeserializeDynamic<OctaveMeasureConfig[]>(item.config)?.FirstOrDefault() ?? new OctaveMeasureConfig();
                    }
                    else if(item.config is JsonArray) {
                        ret.thirdOctaveMeasures.config[i] = DeserializeDynamic<OctaveMeasureConfig[]>((item.config as JsonArray))?.FirstOrDefault() ?? new OctaveMeasureConfig();
                    }
                    else
                    {
                        ret.thirdOctaveMeasures.config[i] = DeserializeDynamic<OctaveMeasureConfig>(item.config);
                    }
                }
                catch (Exception ex) { base.Log.Error(ex); }
                // If the slot is still null, the whole config array is replaced by the
                // deserialized array when that succeeds; otherwise it is left as it is.
                if (ret.thirdOctaveMeasures.config[i] == null)
                {
                    ret.thirdOctaveMeasures.config = DeserializeDynamic<OctaveMeasureConfig[]>(item.config) ?? ret.thirdOctaveMeasures.config;

                }
                for (int vi = 0; vi < item.values.Count; vi++)
                {
                    JsonObject m = item.values[vi] as JsonObject;
                    // A sample is kept only if it is a JSON object with a timestamp and a value
                    // under the series' measureId, and that value is an array.
                    if (m != null && m["timestamp"] != null && ret.thirdOctaveMeasures.config[i]?.measureId != null && m[ret.thirdOctaveMeasures.config[i].measureId] != null)
                    {
                        JsonArray val = m[ret.thirdOctaveMeasures.config[i].measureId] as JsonArray;
                        
                        if (val != null)
                        {
                            string k = ret.thirdOctaveMeasures.config[i].measureId;

                            // Band values are converted from pressure to decibels as they are
                            // copied and stored under the measureId key; the timestamp is parsed
                            // from its text form.
                            ret.thirdOctaveMeasures.values[misurazioni + vi] = new OctaveMeasureValue()
                                {
                                    data = new Dictionary<string, List<double?>>() { { k, val.ToList().ConvertAll(v => (double?)v).PascalToDB2(1) } },
                                    timestamp = long.Parse(m["timestamp"].ToString())
                                };
                            // double.IsNormal is false for zero, subnormal, infinite and NaN
                            // values, so a sample is marked when every band is null or one of
                            // these.
                            if (ret.thirdOctaveMeasures.values[misurazioni + vi].data[k].All(v => v == null || !double.IsNormal(v.Value)))
                            {
                                elimina.Add(misurazioni + vi);
                            }
                        }
                    }
                }
                // The offset advances by the full series length, skipped samples included, so each
                // series keeps its own range of slots.
                misurazioni += item.values.Count;
            }


            ManageHoles(ret.thirdOctaveMeasures, elimina);

            base.Log.Debug("End");
            return ret;
        }
        /// <summary>
        /// Fills the octave block through a single config slot. For each series, slot 0 and the
        /// values array are rebuilt, so after the loop both hold the last series in the list. An
        /// existing non-empty config array is reused, and only its slot 0 is overwritten.
        /// </summary>
        private Dl5 SetDl5OctaveMeasure(Dl5 ret, SoundSession2 session)
        {
            base.Log.Debug("Begin");
            List<SoundTimeMeasure3> temp = session.timeOctaveMeasures;
            if (ret.octaveMeasures == null)
            {
                ret.octaveMeasures = new Octavemeasures();
            }
            if(ret.octaveMeasures.config == null || ret.octaveMeasures.config.Length == 0)
            {
                ret.octaveMeasures.config = new OctaveMeasureConfig[1];// this blocks the "time" measure that overwites all the others
            }
            for (int i = 0; i < temp.Count; i++)
            {
                SoundTimeMeasure3 item = temp[i];
                ret.octaveMeasures.config[0] = DeserializeDynamic<OctaveMeasureConfig>(item.config);
                
                // Runs right after each deserialization, so the adjusted labels apply to the
                // config whose measureId keys the values.
                AdjustLabelOctaveMeasure(ret.octaveMeasures.config[0]);

                ret.octaveMeasures.values = new OctaveMeasureValue[item.values.Count];

                for (int vi = 0; vi < item.values.Count; vi++)
                {
                    JsonObject m = item.values[vi] as JsonObject;
                    if (m != null && m["timestamp"] != null)
                    {
                        // The null-conditional covers a config that deserialized to null or has no
                        // measureId; such samples stay null in the array.
                        if (ret.octaveMeasures.config[0]?.measureId!=null && m[ret.octaveMeasures.config[0].measureId] != null)
                        {
                            JsonArray val = m[ret.octaveMeasures.config[0].measureId] as JsonArray;

                            if (val != null)
                            {
                                // Each sample keeps the same index as in the source list, with its
                                // bands converted to decibels.
                                ret.octaveMeasures.values[vi] = new OctaveMeasureValue()
                                {
                                    data = new Dictionary<string, List<double?>>() { { ret.octaveMeasures.config[0].measureId, val.ToList().ConvertAll(v => (double?)v).PascalToDB2(1) } },
                                    timestamp = long.Parse(m["timestamp"].ToString())
                                };
                            }
                        }
                    }
                }


                
            }

            base.Log.Debug("End");
            return ret;
        }


        /// <summary>
        /// Rebuilds single-value samples whose times are given as sample indices. Each timestamp is
        /// DateStart plus period times sample milliseconds, using the first config entry. Example:
        /// a period of 1000 and sample 5 give DateStart plus 5000 ms. Returns DateTime.MinValue
        /// when there are no samples, otherwise the value from PrepareDl5SingleMeasure.
        /// </summary>
        private DateTime DeserializeSingleSampleMeasure(Dl5 dl5, Newtonsoft.Json.JsonSerializer serializer, StringReader reader, StringReader readerConfig, SoundMeasure measure)
        {

            SingleMeasureSampleValue[] values = serializer.Deserialize<SingleMeasureSampleValue[]>(new JsonTextReader(reader));
            DateTime maxTimestamp = DateTime.MinValue;

            if (values != null && values.Length>0)
            {
                // The config is read only when there are samples to place.
                SingleMeasureConfig[] config = serializer.Deserialize<SingleMeasureConfig[]>(new JsonTextReader(readerConfig));

                SingleMeasureValue[] temp1 = new SingleMeasureValue[values.Length];


                for (int i = 0; i < temp1.Length; i++)
                {
                    SingleMeasureSampleValue item = values[i];
                    // The status, marker and overload entries are dropped, and the remaining
                    // entries are carried as double? values.
                    SingleMeasureValue stub = new SingleMeasureValue()
                    {
                        data = ((Dictionary<string, dynamic>)item.data)
                        .Where(pair => pair.Key != "status" && pair.Key != "marker" && pair.Key != "overload")
                        .ToDictionary(pair => pair.Key, pair => (double?)pair.Value),
                        timestamp = DateStart.AddMilliseconds(config[0].period * item.sample).DateTimeToUnixTimeStamp(),
                    };
                    temp1[i] = stub;
                }

                maxTimestamp = PrepareDl5SingleMeasure(dl5, serializer, reader, measure, temp1, config);

                return maxTimestamp;
            }
            
            return maxTimestamp;
        }

        /// <summary>
        /// Shifts timestamps in place by the zone's UTC offset, using one offset taken at the first
        /// sample's time for the whole array. Example: an offset of one hour adds 3,600,000 to each
        /// non-null timestamp. Nothing changes when TimeZone is null, the array is empty or its
        /// first entry is null.
        /// </summary>
        private void ConvertToLocal(IMeasureValue[] temp)
        {
            if (TimeZone != null)
            {
                if (temp != null && temp.Length > 0)
                {
                    if (temp[0] != null)
                    {
                        long offset = Convert.ToInt64(TimeZone.GetUtcOffset(temp[0].timestamp.UnixTimeStampToDateTime()).TotalMilliseconds);
                        
                        for (int i = 0; i < temp.Length; i++)
                        {
                            if (temp[i] != null)
                            {
                                temp[i].timestamp += offset;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Drops the first exceededBands values of every band list, then clamps each value in place
        /// into the range 0.000002 to 178250.1876. Example: with exceededBands 2, the list [a, b,
        /// c, d] becomes [c, d], and a null or NaN entry becomes 0.000002.
        /// </summary>
        private void NormalizeValues(IMeasureMultipleValue[] temp, int exceededBands)
        {
            for (int i = 0; i < temp.Length; i++) // I have 1 3rd octave measurevalue
            {
                foreach (var k in temp[i].data.Keys)//and it has 3rd octave measure configs for ex 10 3rd octave bands
                {
                    if (exceededBands > 0)
                    {
                        temp[i].data[k] = temp[i].data[k].Skip(exceededBands).ToList();
                    }


                    for (int j = 0; j < temp[i].data[k].Count; j++) // and I'll normalize those 10 bands
                    {
                        // NaN must be tested explicitly, because comparisons with NaN are false
                        // and it would otherwise fall through unchanged.
                        if (temp[i].data[k][j] == null || double.IsNaN(temp[i].data[k][j].GetValueOrDefault()) || temp[i].data[k][j] < 0.000002)
                        {
                            temp[i].data[k][j] = 0.000002;//2e-6;
                        }
                        else if (temp[i].data[k][j] > 178250.1876)
                        {
                            temp[i].data[k][j] = 178250.1876;
                        }
                        else
                        {
                            temp[i].data[k][j] = temp[i].data[k][j];
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// to convert single measures
        /// </summary>
        /// <param name="temp"></param>
        private void ConvertToDB(SingleMeasureValue[] temp)
        {

            // Each non-null value is converted in place with PascalToDb; null values and records
            // without data are left as they are.
            foreach (var maist in temp)
            {
                if (maist.data != null)
                {
                    foreach (var key in maist.data.Keys)
                    {
                        maist.data[key] = (maist.data[key] == null) ? maist.data[key] : maist.data[key].Value.PascalToDb();
                    }
                }
            }
        }
        /// <summary>
        /// Converts every band list with PascalToDB2 and returns the same array, whose entries have
        /// been changed in place.
        /// </summary>
        private IMeasureMultipleValue[] ConvertToDB(IMeasureMultipleValue[] values)
        {
            foreach (IMeasureMultipleValue measure in values)
            {
                foreach (string key in measure.data.Keys)
                {
                    measure.data[key] = measure.data[key].PascalToDB2();
                }
            }
            return values;
        }
        /// <summary>
        /// Reads the single-value series of one response slice and folds them into dl5. Slice 0
        /// sets the block; later slices append their values and re-sort by timestamp, while the
        /// config stays that of slice 0. Nothing happens when the series are missing or no
        /// workspace is selected.
        /// </summary>
        private void ParseTimeSingleMeasure(Dl5 dl5, int i, GraphQLResponse<Newtonsoft.Json.Linq.JObject> slice, SoundSession selectedSession)
        {
            Singlemeasures timeSingleMeasures = DeserializeMeasure2<Singlemeasures, SingleMeasureConfig, SingleMeasureValue>(slice.Data["viewer"]["workspace"]["soundSession"]["timeSingleMeasures"]);
            if (timeSingleMeasures != null && timeSingleMeasures.values != null)
            {
                Singlemeasures temp = timeSingleMeasures;

                if (SelectedWorkspace != null)
                {
                    //tutto ciò che viene prodotto da separateMeasures è a fuso orario locale
                    IMeasureValue[] temp1 = temp.values;
                    // The local-time shift runs before the dB conversion, and both run over this
                    // slice's values only, before they are merged and sorted with the earlier
                    // slices.
                    ConvertToLocal(temp1);
                    ConvertToDB(temp.values);
                    if (i == 0)
                    {
                        dl5.singleMeasures = temp;
                    }
                    else
                    {
                        List<SingleMeasureValue> a1 = dl5.singleMeasures.values.ToList();
                        a1.AddRange(temp.values);
                        a1.Sort((a, b) => a.timestamp.CompareTo(b.timestamp));
                        dl5.singleMeasures.values = a1.ToArray();
                    }

                    // Min and max are taken from the first and last entries, which relies on the
                    // array being sorted by timestamp.
                    int last = dl5.singleMeasures.values.Length - 1;
                    dl5.minTimestamp = (dl5.singleMeasures.values[0].timestamp).UnixTimeStampToDateTime();
                    dl5.maxTimestamp = (dl5.singleMeasures.values[last].timestamp).UnixTimeStampToDateTime();
                    dl5.name = selectedSession.name;
                    dl5.timezone = selectedSession.timezone;
                    dl5.File = selectedSession.source;
                    dl5.Workspace = SelectedWorkspace.name;
                    dl5.WorkspaceId = SelectedWorkspace.id;
                    dl5.createdAt = selectedSession.createdAt;
                    var maxKI = selectedSession.id;

                    // Records are keyed by session id. A new session adds dl5; an existing one
                    // only has its singleMeasures replaced and keeps its other fields.
                    if (!Misurazioni.ContainsKey(maxKI))
                    {
                        Misurazioni.TryAdd(maxKI, dl5);
                    }
                    else
                    {
                        Misurazioni[maxKI].singleMeasures = dl5.singleMeasures;
                    }
                }
            }
        }

        /// <summary>
        /// Merges every series element of the token into one T. Configs are concatenated in order,
        /// and values are appended and sorted by timestamp after each series. List.Sort is not
        /// stable, so samples with equal timestamps may change order. An empty token returns new
        /// T() untouched.
        /// </summary>
        private T DeserializeMeasure2<T, T1,T2>(JToken token) where T : TimeMeasureBase<T1, T2>, new() where T1 : IMeasureConfig, new() where T2: IMeasureValue
        {
            T bh = new T();

            
            for (int i = 0; i < token.Count(); i++)
            {
                var ritual = token[i];

                T1[] config = DeserializeMeasureConfig2<T1>(ritual["config"]);
                // Values are serialized back to text and read with Json.NET into T2 elements.
                T2[] values = DeserializeMeasureValues2<T2>(ritual["values"].ToString());
                if (i == 0)
                {
                    bh.config = config;
                    bh.values = values;
                }
                else
                {
                    List<T1> a = bh.config.ToList();
                    a.AddRange(config);
                    bh.config = a.ToArray();

                    List<T2> a1 = bh.values.ToList();
                    a1.AddRange(values);
                    a1.Sort((x,y)=>x.timestamp.CompareTo(y.timestamp));
                    bh.values = a1.ToArray();
                }

            }


            return bh;
        }

        private  T[] DeserializeMeasureValues2<T>(string json)
        {

            // A JSON null yields null rather than an empty array.
            return JsonConvert.DeserializeObject<T[]>(json);
        }

        /// <summary>
        /// Builds one T per child of the token and lets each fill itself through FromJObject; a
        /// child that is not a JObject is passed as null.
        /// </summary>
        private T[] DeserializeMeasureConfig2<T>(Newtonsoft.Json.Linq.JToken configs) where T : IMeasureConfig, new()
        {
            T[] temp = new T[configs.Count()];
            for (int i = 0; i < configs.Count(); i++)
            {
                temp[i] = new T();

                temp[i].FromJObject(configs[i] as Newtonsoft.Json.Linq.JObject);
            }

            return temp;
        }
        #endregion
    }
    
}
