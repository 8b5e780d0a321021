/*
 * Converts the measures of a recorded sound session into the Dl5 measurement model and adds events
 * and markers to an existing Dl5. A time-series measure yields a Dl5 built directly from the
 * session fields, including the sound level meter, preamplifier and microphone used. Time, event
 * and sample measures carry base64 MessagePack blobs, which are converted to JSON text and passed
 * with the measure's config to InitializeDl5. Both parse paths catch and log any exception and
 * return null instead of throwing. SetDl5Events and SetDl5Markers change the Dl5 they are given
 * and return that same object.
 */
using MiriLia.NsModules.CodeGen;
using MiriLia.NsModules.GenericModel;
using MiriLia.NsModules.Legacy;
using MiriLia.NsModules.Model;
using MiriLia.NsModules.Model.GraphQLCodeGen.Fragments;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsModules.ParserDL5;
using MiriLia.NsModules.Storage;
using MiriLia.NsModules.Utility;
using MiriLia.NsUtility;
using MessagePack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Raven.Client.Documents.Session;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Account = MiriLia.NsModules.Model.GraphQLCodeGen.Types.Account;

namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        /// <summary>
        /// Picks the parse path from the runtime type of misura. The result is null when misura is
        /// of none of the four handled types, when its decoded payload is empty, or when any step
        /// throws, because the exception is only logged.
        /// </summary>
        private InitDl5Response ParseMisura(SoundMeasure category, string sessionId, SoundSession selectedSession, SoundMeasure misura, DateTime maxMeasureTimeStamp, MeasureType measureType, string sourcePosition)
        {
            log.Debug("Begin");

            InitDl5Response result = null;
            try
            {
                // A time series has no packed payload, so it is built from the session's own
                // fields rather than through InitializeDl5.
                if (misura is SoundTimeSerie timeSerie)
                {
                    result = ParseTimeSerie(category, sessionId, selectedSession, misura, maxMeasureTimeStamp);
                }
                else
                {
                    // Starts as an empty array so that an unhandled measure type fails the length
                    // check below and leaves result null.
                    byte[] m4AValue0 = new byte[0];
                    if (misura is SoundTimeMeasure timeMeasure)
                    {
                        m4AValue0 = Convert.FromBase64String(timeMeasure.values.ToString());
                    }
                    else
                    {
                        if (misura is SoundEventMeasure soundEventMeasure)
                        {
                            m4AValue0 = Convert.FromBase64String(soundEventMeasure.values.ToString());

                        }
                        else
                        {
                            if (misura is SoundSampleMeasure soundSampleMeasure)
                            {
                                m4AValue0 = Convert.FromBase64String(soundSampleMeasure.values.ToString());
                            }
                        }
                    }

                    // A blank base64 string decodes to zero bytes, which skips the conversion and
                    // leaves result null.
                    if (m4AValue0 != null && m4AValue0.Length != 0)
                    {
                        using var sw = new StringWriter();

                        // The MessagePack bytes are re-encoded as JSON text, because InitializeDl5
                        // takes the values as a JSON string alongside the config's string form.
                        var reader = new MessagePackReader(m4AValue0);
                        MessagePackSerializer.ConvertToJson(ref reader, sw);
                        var bpackjson = sw.ToString();

                        // DateTime.MinValue means no upper time bound was given and is passed on
                        // as 0. Any later time is converted to a Unix timestamp.
                        long maxMeasureTimeStampValue = 0L;
                        if (maxMeasureTimeStamp > DateTime.MinValue)
                        {
                            maxMeasureTimeStampValue = maxMeasureTimeStamp.DateTimeToUnixTimeStamp();
                        }

                        result = InitializeDl5(bpackjson, misura.config.ToString(), category, sessionId, selectedSession, maxMeasureTimeStampValue, measureType, sourcePosition);
                    }
                }

            }
            catch (Exception exp)
            {
                // Invalid base64, malformed MessagePack or a failure inside InitializeDl5 all end
                // here, and the caller receives null.
                log.Error(exp);
            }

            log.Debug("End");

            return result;
        }

        /// <summary>
        /// Builds a Dl5 header from the session alone. The category, misura and maxMeasureTimeStamp
        /// parameters are not read here.
        /// </summary>
        private InitDl5Response ParseTimeSerie(SoundMeasure category, string sessionId, SoundSession selectedSession, SoundMeasure misura, DateTime maxMeasureTimeStamp)
        {
            log.Debug("Begin");

            InitDl5Response result = null;

            try
            {
                // Without a selected workspace no Dl5 is built and null is returned.
                if (this.SelectedWorkspace != null)
                {

                    result = new InitDl5Response
                    {
                        Dl5 = new Dl5
                        {
                            timezone = selectedSession.timezone,
                            createdAt = selectedSession.createdAt,
                            File = selectedSession.source,
                            Workspace = this.SelectedWorkspace.name,
                            StrumentiMisurazione = new List<StrumentoMisurazione>
                            {
                                new StrumentoMisurazione
                                {
                                        // The session reference is read as space-separated tokens,
                                        // model first and serial second. For example, a reference
                                        // of "A 42" gives model A and serial 42, and a null
                                        // reference leaves both null.
                                        Strumento = StrumentazioneEnum.Fonometro,
                                        Model = @selectedSession.reference?.Split(' ')[0],
                                        SerialNumber = selectedSession.reference?.Split(' ')[1]
                                },
                                new StrumentoMisurazione
                                {
                                    Strumento = StrumentazioneEnum.Preamplificatore,
                                    Model = this.GetDynamicConfigValueAsString(selectedSession.config, "preamplifierModel"),
                                    SerialNumber = this.GetDynamicConfigValueAsString(selectedSession.config, "preamplifierSerial"),
                                },
                                new StrumentoMisurazione
                                {
                                    Strumento = StrumentazioneEnum.Microfono,
                                    Model = this.GetDynamicConfigValueAsString(selectedSession.config, "microphoneModel"),
                                    SerialNumber = this.GetDynamicConfigValueAsString(selectedSession.config, "microphoneSerial"),
                                },
                            },
                            id = TempIdToSessionId(sessionId),
                            name = selectedSession.name,
                            Notes = selectedSession.note
                        }
                    };

                    // Time series are attached only when the session has at least one. Otherwise
                    // SoundTimeSeries keeps whatever the Dl5 initializer gives it.
                    if (selectedSession.soundTimeSeries?.Count > 0)
                    {
                        result.Dl5.SoundTimeSeries = this.SetSoundTimeSerie(selectedSession, selectedSession.soundTimeSeries);
                    }
                }
            }
            catch (Exception ert)
            {
                log.Error(ert);
            }

            log.Debug("End");

            return result;
        }

        /// <summary>
        /// Follows the same dispatch as ParseMisura, but runs synchronously inside a Task. It also
        /// passes the class-level MeasureType and a null source position to InitializeDl5 instead
        /// of taking them as arguments.
        /// </summary>
        private async Task<InitDl5Response> ParseMisura2(SoundMeasure category, string sessionId, SoundSession selectedSession, SoundMeasure misura, DateTime maxMeasureTimeStamp)
        {
            log.Debug("Begin");

            InitDl5Response result = null;
            try
            {
                byte[] m4AValue0 = new byte[0];
                // The cast happens before the time-series check. For a SoundTimeSerie it yields
                // null and is never used.
                var soundTimeMeasure = misura as SoundTimeMeasure;
                SoundEventMeasure soundEventMeasure = null;
                SoundSampleMeasure soundSampleMeasure = null;
                if (misura is SoundTimeSerie timeSerie)
                {
                    result = ParseTimeSerie(category, sessionId, selectedSession, misura, maxMeasureTimeStamp);
                }
                else
                {
                    soundEventMeasure = misura as SoundEventMeasure;
                    soundSampleMeasure = misura as SoundSampleMeasure;

                    if (soundTimeMeasure != null)
                    {
                        m4AValue0 = Convert.FromBase64String(soundTimeMeasure.values.ToString());
                    }
                    else
                    if (soundEventMeasure != null)
                    {
                        m4AValue0 = Convert.FromBase64String(soundEventMeasure.values.ToString());
                    }
                    else
                    if (soundSampleMeasure != null)
                    {
                        m4AValue0 = Convert.FromBase64String(soundSampleMeasure.values.ToString());
                    }

                    if (m4AValue0 != null && m4AValue0.Length > 0)
                    {
                        using var sw = new StringWriter();

                        var reader = new MessagePackReader(m4AValue0);
                        MessagePackSerializer.ConvertToJson(ref reader, sw);
                        var bpackjson = sw.ToString();

                        long maxMeasureTimeStampValue = 0L;
                        if (maxMeasureTimeStamp > DateTime.MinValue)
                        {
                            maxMeasureTimeStampValue = maxMeasureTimeStamp.DateTimeToUnixTimeStamp();
                        }

                        // Uses the MeasureType member of this class, not a parameter, and passes
                        // no source position.
                        result = InitializeDl5(bpackjson, misura.config.ToString(), category, sessionId, selectedSession, maxMeasureTimeStampValue, MeasureType, null);
                    }
                }
            }
            catch (Exception ert)
            {
                log.Error(ert);
            }

            log.Debug("End");

            return result;
        }

        /// <summary>
        /// Merges the events of every event measure into dl5.Events. Each measure's value objects
        /// are flattened into timestamp ranges plus their remaining numeric fields.
        /// </summary>
        private Dl5 SetDl5Events(Dl5 dl5, List<SoundEventMeasure2> eventMeasures)
        {
            Log.Debug("Begin");

            foreach (var eventMeasure in eventMeasures)
            {
                // The config is taken only when it is a JSON array. Any other shape gives null
                // here.
                var eventMeasureConfig = (eventMeasure.config as JArray)?.ToObject<SoundSingleMeasureEventConfig[]>();
                var eventMeasureValueObjects = eventMeasure.values.ToArray();

                List<SoundSingleMeasureEventValue> values = new List<SoundSingleMeasureEventValue>();
                foreach (var eventMeasureValue in eventMeasureValueObjects)
                {
                    // Entries that are not JSON objects become null and are skipped. Each kept
                    // object must carry both fromTimestamp and toTimestamp keys, or the dictionary
                    // lookup below throws.
                    var eventMeasureValueObject = (eventMeasureValue as JObject)?.ToObject<Dictionary<string, double?>>();

                    if (eventMeasureValueObject != null)
                    {
                        // The data dictionary is the same object the timestamps are read from. For
                        // example, {fromTimestamp:100, toTimestamp:160, LAeq:55.2} gives from 100,
                        // to 160 and data {LAeq:55.2}. A null timestamp converts to 0.
                        var events = new SoundSingleMeasureEventValue
                        {
                            fromTimestamp = Convert.ToInt64(eventMeasureValueObject["fromTimestamp"]),
                            toTimestamp = Convert.ToInt64(eventMeasureValueObject["toTimestamp"]),
                            data = eventMeasureValueObject
                        };

                        // Removing the two keys leaves data holding only the measured quantities.
                        events.data.Remove("fromTimestamp");
                        events.data.Remove("toTimestamp");

                        values.Add(events);
                    }
                }

                // The event container is created once, from the first measure whose config parses.
                // Configs of later measures are not applied. If no config has parsed yet, Events
                // stays null and this measure's values are dropped by the check below.
                if (dl5.Events == null && eventMeasureConfig != null && values != null)
                {
                    dl5.Events = new SoundSingleMeasureEvent()
                    {
                        config = eventMeasureConfig,
                        values = new SoundSingleMeasureEventValue[0]
                    };
                }

                // Appends rather than replaces, so events from every measure accumulate in one
                // array.
                if (dl5.Events?.values != null && values != null)
                {
                    var array = dl5.Events.values;
                    // For example, an existing length of 3 plus 2 new values resizes the array to
                    // 5, and the new values are copied starting at index 3.
                    Array.Resize(ref array, dl5.Events.values.Length + values.Count);
                    values.CopyTo(array, dl5.Events.values.Length);
                    dl5.Events.values = array;
                }
            }
            Log.Debug("End");

            return dl5;
        }

        /// <summary>
        /// Adds each marker's time ranges as values of the Dl5 time series with the same name.
        /// dl5.SoundTimeSeries must already be a non-null list.
        /// </summary>
        private Dl5 SetDl5Markers(Dl5 dl5, TimeSerie timeSerie)
        {
            Log.Debug("Begin");
            foreach (var seriemarker in timeSerie.markers)
            {
                // A marker with more than 1000 ranges is skipped entirely, so none of its ranges
                // are added.
                if (seriemarker.data.Count <= 1000)
                {
                    // Series are matched by name. A missing one is created with a fresh GUID id,
                    // so markers sharing a name all feed the same series.
                    if (!dl5.SoundTimeSeries.Any(sts => sts.name == seriemarker.name))
                    {
                        dl5.SoundTimeSeries.Add(new Dl5SoundTimeSerie
                        {
                            id = Guid.NewGuid().ToString(),
                            name = seriemarker.name,
                            values = new List<Dl5SoundTimeSerieValue>()
                        });
                    }

                    var serie = dl5.SoundTimeSeries.FirstOrDefault(sts => sts.name == seriemarker.name);
                    if (serie != null)
                    {
                        foreach (var data in seriemarker.data)
                        {
                            // Only From and To are set. Both are converted from Unix timestamps
                            // using the Dl5's timezone.
                            serie.values.Add(new Dl5SoundTimeSerieValue
                            {
                                From = DateTimeExtension.UnixTimeStampToDateTime(data.fromTimestamp, dl5.timezone),
                                To = DateTimeExtension.UnixTimeStampToDateTime(data.toTimestamp, dl5.timezone),
                            });
                        }
                    }
                }
            }

            Log.Debug("End");

            return dl5;
        }

        
    }
}
