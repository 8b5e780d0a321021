/*
 * Turns one sound measure of a session into a Dl5 record wrapped in an InitDl5Response.
 * ParseMisura and ParseMisura2 send time series to ParseTimeSerie; for other measures they decode
 * the Base64 values, convert the MessagePack bytes to JSON and pass that JSON and the measure
 * config to InitializeDl5. InitializeDl5 gets or stores the Dl5 in Misurazioni under the session
 * id, so later measures of the same session fill the same Dl5, then picks a deserializer by
 * measure kind that returns the highest timestamp it read. SetDl5Events and SetDl5Markers append
 * event values and marker intervals to a Dl5 that already exists. The parse and initialize methods
 * log any exception and return null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MiriLia.NsModules.Legacy;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using MiriLia.NsModules.Ns1;
using MiriLia.RavenDb.Entities;
using GraphQL.Client.Http;
using MessagePack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        /// <summary>
        /// misura supplies the encoded values and config, but category is what InitializeDl5
        /// receives as its measure, so the kind of category picks the deserializer. Returns null
        /// when misura yields no bytes or any step throws.
        /// </summary>
        private InitDl5Response ParseMisura(SoundMeasure category, string sessionId, SoundSession selectedSession, SoundMeasure misura, DateTime maxMeasureTimeStamp, MeasureType measureType, string sourcePosition)
        {
            log.Debug("Begin");
            InitDl5Response dl5 = null;
            try
            {
                if (misura is SoundTimeSerie)
                {
                    dl5 = ParseTimeSerie(category, sessionId, selectedSession, misura, maxMeasureTimeStamp);
                }
                else
                {
                    // Starts empty, so a measure that is none of the three handled types yields no
                    // bytes, skips conversion and leaves dl5 null.
                    byte[] values = new byte[0];

                    if (misura is SoundTimeMeasure timeMeasure)
                    {
                        // values.ToString() must give Base64 text; anything else throws
                        // FormatException, which the catch below logs.
                        values = Convert.FromBase64String(timeMeasure.values.ToString());
                    }
                    else if (misura is SoundEventMeasure eventMeasure)
                    {
                        values = Convert.FromBase64String(eventMeasure.values.ToString());
                    }
                    else if (misura is SoundSampleMeasure soundSampleMeasure)
                    {
                        values = Convert.FromBase64String(soundSampleMeasure.values.ToString());
                    }

                    if (values != null && values.Length > 0)
                    {

                        using StringWriter strw = new StringWriter();
                        // The MessagePack payload is rewritten as JSON text so the deserializers
                        // can read it with Json.NET.
                        MessagePackReader reader = new MessagePackReader(values);
                        MessagePackSerializer.ConvertToJson(ref reader, strw);
                        string messagePackToJson = strw.ToString();

                        long maxTimeStamp = 0;

                        // DateTime.MinValue means no limit was given; maxTimeStamp then stays 0
                        // and is passed on as 0.
                        if (maxMeasureTimeStamp > DateTime.MinValue)
                        {
                            maxTimeStamp = maxMeasureTimeStamp.DateTimeToUnixTimeStamp();
                        }

                        dl5 = InitializeDl5(messagePackToJson, misura.config.ToString(), category, sessionId, selectedSession, maxTimeStamp, measureType, sourcePosition);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            log.Debug("End");
            return dl5;
        }

        /// <summary>
        /// Builds a new Dl5 from the session's own fields and time series alone; misura and
        /// maxMeasureTimeStamp do not affect the result. Returns null when no workspace is selected
        /// or a step throws.
        /// </summary>
        private InitDl5Response ParseTimeSerie(SoundMeasure category, string sessionId, SoundSession selectedSession, SoundMeasure misura, DateTime maxMeasureTimeStamp)
        {
            log.Debug("Begin");
            InitDl5Response dl5 = null;
            try
            {
                if (SelectedWorkspace != null)
                {
                    dl5 = new InitDl5Response();

                    // This Dl5 is not put into Misurazioni, so it is never merged with what
                    // InitializeDl5 stores for the same session.
                    dl5.Dl5 = new Dl5 {timezone = selectedSession.timezone,createdAt=selectedSession.createdAt, File = selectedSession.source, Workspace = SelectedWorkspace.name};
                    dl5.Dl5.StrumentiMisurazione = new List<StrumentoMisurazione>()
                        {
                            new StrumentoMisurazione
                            {
                                // The session reference is split on spaces: "A1 123" gives model
                                // "A1" and serial "123". A null reference gives null for both
                                // through the null-conditional chain.
                                Strumento = StrumentazioneEnum.Analyzer,
                                Model = selectedSession.reference?.Split(' ')[0],
                                SerialNumber = selectedSession.reference?.Split(' ')[1]
                            },
                            new StrumentoMisurazione
                            {
                                Strumento = StrumentazioneEnum.Preamplifier,
                                Model = selectedSession.config["preamplifierModel"],
                                SerialNumber = selectedSession.config["preamplifierSerial"]
                            },
                            new StrumentoMisurazione
                            {
                                Strumento = StrumentazioneEnum.Capsule,
                                Model = selectedSession.config["microphoneModel"],
                                SerialNumber = selectedSession.config["microphoneSerial"]
                            }
                        };

                    dl5.Dl5.id = TempIdToSessionId(sessionId);
                    dl5.Dl5.name = selectedSession.name;
                    dl5.Dl5.Notes = selectedSession.note;


                    // A null list makes the comparison false, so SoundTimeSeries keeps whatever
                    // the Dl5 initializer set.
                    if (selectedSession.soundTimeSeries?.Count > 0)
                    {
                        dl5.Dl5.SoundTimeSeries = SetSoundTimeSerie(selectedSession, selectedSession.soundTimeSeries);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            log.Debug("End");
            return dl5;
        }

        /// <summary>
        /// Same flow as ParseMisura, but it awaits the six-argument InitializeDl5 overload, which
        /// takes no measure type or source position.
        /// </summary>
        private async Task<InitDl5Response> ParseMisura2(SoundMeasure category, string sessionId, SoundSession selectedSession, SoundMeasure misura, DateTime maxMeasureTimeStamp)
        {
            log.Debug("Begin");
            InitDl5Response dl5 = null;
            try
            {
                if (misura is SoundTimeSerie)
                {
                    dl5 = ParseTimeSerie(category, sessionId, selectedSession, misura, maxMeasureTimeStamp);
                }
                else
                {
                    byte[] values = new byte[0];

                    if (misura is SoundTimeMeasure timeMeasure)
                    {
                        values = Convert.FromBase64String(timeMeasure.values.ToString());
                    }
                    else if (misura is SoundEventMeasure eventMeasure)
                    {
                        values = Convert.FromBase64String(eventMeasure.values.ToString());
                    }
                    else if (misura is SoundSampleMeasure soundSampleMeasure)
                    {
                        values = Convert.FromBase64String(soundSampleMeasure.values.ToString());
                    }

                    if (values != null && values.Length > 0)
                    {

                        using StringWriter strw = new StringWriter();
                        MessagePackReader reader = new MessagePackReader(values);
                        MessagePackSerializer.ConvertToJson(ref reader, strw);
                        string messagePackToJson = strw.ToString();

                        long maxTimeStamp = 0;

                        if (maxMeasureTimeStamp > DateTime.MinValue)
                        {
                            maxTimeStamp = maxMeasureTimeStamp.DateTimeToUnixTimeStamp();
                        }

                        dl5 = await InitializeDl5(messagePackToJson, misura.config.ToString(), category, sessionId, selectedSession, maxTimeStamp);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            log.Debug("End");
            return dl5;
        }

        /// <summary>
        /// Merges the values of every event measure into one dl5.Events, converting each value
        /// object into a timestamp pair plus the remaining named readings.
        /// </summary>
        private Dl5 SetDl5Events(Dl5 dl5, List<SoundEventMeasure2> eventMeasures)
        {
            foreach (var eventMeasure in eventMeasures)
            {
                // Config that is not a JArray becomes null; such a measure can still add values,
                // but only once Events already exists.
                SoundSingleMeasureEventConfig[] eventMeasureConfig = (eventMeasure.config as JArray)?.ToObject<SoundSingleMeasureEventConfig[]>();
                object?[] eventMeasureValues = eventMeasure.values.ToArray();

                List<SoundSingleMeasureEventValue> eventMeasureValuesObjectList = new List<SoundSingleMeasureEventValue>();
                foreach (var measureValue in eventMeasureValues)
                {
                    // Entries that are not JSON objects give null and are skipped.
                    var measureValueObject = (measureValue as JObject)?.ToObject<Dictionary<string, double?>>();

                    if(measureValueObject != null)
                    {
                        // The nullable doubles are boxed, so Convert.ToInt64 turns a null into 0
                        // and rounds a fraction to the nearest whole number. A missing key throws
                        // KeyNotFoundException, which this method does not catch.
                        SoundSingleMeasureEventValue eventMeasureValue = new SoundSingleMeasureEventValue
                        {
                            fromTimestamp = Convert.ToInt64(measureValueObject["fromTimestamp"]),
                            toTimestamp = Convert.ToInt64(measureValueObject["toTimestamp"]),
                            data = measureValueObject
                        };
                        // data is the same dictionary the timestamps were read from, so removing
                        // them leaves only the readings:
                        // {"fromTimestamp":10,"toTimestamp":20,"LAeq":55} ends as data
                        // {"LAeq":55}.
                        eventMeasureValue.data.Remove("fromTimestamp");
                        eventMeasureValue.data.Remove("toTimestamp");
                        eventMeasureValuesObjectList.Add(eventMeasureValue);
                    }
                }

                // Events is created once, with the first non-null config met; configs of later
                // measures are not applied, and only their values are appended.
                if (dl5.Events == null && eventMeasureConfig != null && eventMeasureValuesObjectList != null)
                {
                    dl5.Events = new SoundSingleMeasureEvent {config = eventMeasureConfig, values = new SoundSingleMeasureEventValue[] { }};
                }

                if (dl5.Events?.values != null && eventMeasureValuesObjectList != null)
                {
                    var newArray = dl5.Events.values;
                    // The array grows by the new count and the new values are copied after the old
                    // ones: with 3 existing and 2 new values it becomes length 5, and the new ones
                    // land at index 3 and 4.
                    Array.Resize(ref newArray, dl5.Events.values.Length + eventMeasureValuesObjectList.Count);
                    eventMeasureValuesObjectList.CopyTo(newArray, dl5.Events.values.Length);
                    dl5.Events.values = newArray;
                }
            }

            return dl5;
        }

        /// <summary>
        /// Adds one time series per marker name and appends each marker interval to it;
        /// dl5.SoundTimeSeries must already be non-null.
        /// </summary>
        private Dl5 SetDl5Markers(Dl5 dl5, TimeSerie timeSerie)
        {
            foreach (TimeSerieMarker marker in timeSerie.markers)
            {
                // A marker with more than 1000 intervals is skipped whole and gets no series.
                if (marker.data.Count > 1000)
                {
                    continue;
                }

                // New series get a random GUID id, so ids differ between runs for the same marker
                // name.
                if (dl5.SoundTimeSeries.Any(sts => sts.name == marker.name) == false)
                {
                    dl5.SoundTimeSeries.Add(new Dl5SoundTimeSerie()
                    {
                        id = Guid.NewGuid().ToString(),
                        name = marker.name,
                        values = new List<Dl5SoundTimeSerieValue>()
                    });
                }

                // Finds the first series with the marker's name, which may be one that existed
                // before this call rather than the one just added.
                var soundTimeSerie = dl5.SoundTimeSeries.FirstOrDefault(sts => sts.name == marker.name);

                if (soundTimeSerie != null)
                {
                    foreach (TimeSerieMarkerData data in marker.data)
                    {
                        // Both ends are converted with dl5.timezone, so the timezone has to be set
                        // before this runs.
                        soundTimeSerie.values.Add(new Dl5SoundTimeSerieValue()
                        {
                            From = data.fromTimestamp.UnixTimeStampToDateTime(dl5.timezone),
                            To = data.toTimestamp.UnixTimeStampToDateTime(dl5.timezone)
                        });
                    }
                }
            }

            return dl5;
        }

        
        /// <summary>
        /// Returns the response whose MaxTimeStamp is the highest timestamp the chosen deserializer
        /// read, or null if a step throws.
        /// </summary>
        private InitDl5Response InitializeDl5(string json, string jsonConfig, SoundMeasure measure, string sessionId, SoundSession selectedSession, long maxMeasureTimeStamp, MeasureType measureType, string sourcePosition)
        {
            log.Debug("Begin");
            // SetSoundTimeSerie runs before the null checks below, and its result is kept only
            // when no Dl5 is stored yet for this session.
            InitDl5Response dl5 = new InitDl5Response {Dl5 = new Dl5() {SoundTimeSeries = SetSoundTimeSerie(selectedSession, selectedSession.soundTimeSeries)}};

            // Checks the SelectedSession property, not the selectedSession parameter. When either
            // property is null, the new response is returned without being stored or filled.
            if (SelectedSession != null && SelectedWorkspace != null)
            {
                try
                {

                    // Returns the Dl5 already stored for this session id, or stores and returns
                    // the new one, so calls for the same session share one Dl5.
                    dl5.Dl5 = Misurazioni.GetOrAdd(sessionId, dl5.Dl5);

                    dl5.Dl5.id = TempIdToSessionId(sessionId);
                    InitStrumentazione(dl5.Dl5);
                    // Reset on every call, so after this call it holds only this measure's
                    // maximum, or MinValue when none was read.
                    dl5.Dl5.maxTimestamp = DateTime.MinValue;
                    dl5.Dl5.name = selectedSession.name;
                    dl5.Dl5.timezone = selectedSession.timezone;
                    dl5.Dl5.File = selectedSession.source;
                    dl5.Dl5.Workspace = SelectedWorkspace.name;
                    dl5.Dl5.MeasureType = measureType;
                    dl5.Dl5.Notes = selectedSession.note;
                    dl5.Dl5.WorkspaceId = SelectedWorkspace.id;
                    dl5.Dl5.SourcePosition = sourcePosition ?? string.Empty;

                    JsonSerializer serializer = JsonSerializer.Create();

                    // These readers are used only by the first four deserializers; the others
                    // parse the raw json and jsonConfig strings themselves.
                    StringReader reader = new StringReader(json);
                    StringReader readerConfig = new StringReader(jsonConfig);

                    // A kind that matches no case runs no deserializer, leaving MaxTimeStamp at
                    // its default and maxTimestamp at MinValue.
                    switch (measure.kind)
                    {
                        case SoundTimeSingleMeasure:
                            dl5.MaxTimeStamp = DeserializeSingleMeasure(dl5.Dl5, serializer, reader, readerConfig, measure);
                            break;
                        case SoundSampleSingleMeasure:
                            dl5.MaxTimeStamp = DeserializeSingleSampleMeasure(dl5.Dl5, serializer, reader, readerConfig, measure);
                            break;
                        case SoundTimeOctaveMeasure:
                            dl5.MaxTimeStamp = DeserializeOctaveMeasure(json, dl5.Dl5, serializer, reader, readerConfig, measure);
                            break;
                        case SoundSampleOctaveMeasure:
                            dl5.MaxTimeStamp = DeserializeOctaveSampleMeasure(dl5.Dl5, serializer, reader, readerConfig, measure);
                            break;
                        case SoundSampleThirdOctaveMeasure:
                            // The Unix limit, with 0 meaning none, goes only to the deserializers
                            // from here on.
                            dl5.MaxTimeStamp = DeserializeTOctaveSampleMeasure(json, dl5.Dl5, serializer, reader, readerConfig, measure, maxMeasureTimeStamp);
                            break;
                        case SoundTimeThirdOctaveMeasure:
                            dl5.MaxTimeStamp = DeserializeTOctaveMeasure(json, dl5.Dl5, jsonConfig, measure, maxMeasureTimeStamp);
                            break;
                        case SoundEventSingleMeasure:
                            dl5.MaxTimeStamp = DeserializeEventSingle(json, dl5.Dl5, jsonConfig, measure, maxMeasureTimeStamp);
                            break;
                        case SoundEventThirdOctaveMeasure:
                            dl5.MaxTimeStamp = DeserializeEventThird(json, dl5.Dl5, jsonConfig, measure, maxMeasureTimeStamp);
                            break;
                        case SoundEventStatisticsMeasure:
                            dl5.MaxTimeStamp = DeserializeEventStatistics(json, dl5.Dl5, jsonConfig, measure, maxMeasureTimeStamp);
                            break;
                        case SoundTimeFFTMeasure:
                            dl5.MaxTimeStamp = DeserializeFFTMeasure(json, dl5.Dl5, jsonConfig, measure, maxMeasureTimeStamp);
                            break;
                        case SoundTimeStatisticsMeasure:
                            dl5.MaxTimeStamp = DeserializeTimeStatistics(json, dl5.Dl5, jsonConfig, measure, maxMeasureTimeStamp); 
                            break;
                        default:
                            break;
                    }

                    if (dl5.MaxTimeStamp > dl5.Dl5.maxTimestamp)
                    {
                        dl5.Dl5.maxTimestamp = dl5.MaxTimeStamp;
                    }

                }
                catch (Exception e)
                {
                    log.Error("", e);
                    // The Dl5 may already be stored in Misurazioni with part of its fields set,
                    // even though the caller receives null.
                    dl5 = null;
                }
            }
            log.Debug("End");
            return dl5;
        }

        /// <summary>
        /// Returns the dictionary created below.
        /// </summary>
        private async Task<Dictionary<string, List<SoundTimeSerieValue>>> GetSoundTimeSerieValues(string workspaceId, string sessionId)
        {
            Dictionary<string, List<SoundTimeSerieValue>> valueDictionary = new Dictionary<string, List<SoundTimeSerieValue>>();
            // Allows up to ten attempts: an exception inside the try is logged and the next pass
            // starts, while a pass that completes reaches break and ends the loop.
            for (int i = 0; i < 10; i++)
            {
                log.Debug("Start");
                try
                {
                    log.Debug("End");

                    break;
                }
                catch (Exception e)
                {
                    log.Error(e);
                }
            }

            return valueDictionary;
        }

    }
}
