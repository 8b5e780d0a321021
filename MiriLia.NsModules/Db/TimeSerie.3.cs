/*
 * Converts measurement data from the cloud logger into the parts of a Document and its Project,
 * saves new documents and stores binary series and downloaded files through SaveFile. Each Add*
 * method fills one part of the document, such as events, third-octave and statistics events,
 * statistics over time, global values or markers, and most report whether that part now holds
 * data. Downloads of attachments and WAVE audio run on background tasks that first await
 * docInsertedTcs, so they start only after that source is completed. Audio tasks increment the
 * shared counter _numAudioFilesStored, and a watcher task compares it with the expected count
 * before setting AttachmentsStored. InsertNewDocument gives a clashing name a numeric suffix per
 * FonoSN before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MiriLia.NsUtility;

namespace MiriLia.NsModules.Db
{
    public partial class TimeSerie : SessionBase
    {
        /// <summary>
        /// Packs an FFT series into a flat binary blob and saves it under id and serieName. Layout:
        /// an Int32 item count, then per item the Int64 ticks, an Int32 array length and, per
        /// value, a bool presence flag followed by a double only when present. For example, one
        /// item holding [1.5, null] takes 4 + 8 + 4 + (1 + 8) + 1 = 26 bytes. Errors are logged and
        /// swallowed, so a failure leaves nothing saved and the caller is not told.
        /// </summary>
        private static void AddFFTAttachment(Raven.Client.Documents.Session.IDocumentSession session, List<(DateTime Time, double?[] Data)> data, string id, string serieName)
        {
            log.Debug("Begin");
            try
            {
                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms))
                {
                    // The count comes first because RestoreFFTData reads exactly this many
                    // records.
                    writer.Write(data.Count);
                    foreach (var dataItem in data)
                    {
                        // Only the ticks are written, so DateTimeKind is not kept across a round
                        // trip.
                        writer.Write(dataItem.Time.Ticks);
                        writer.Write(dataItem.Data.Length);
                        foreach (var d in dataItem.Data)
                        {
                            // The flag keeps null slots distinguishable without giving them a
                            // placeholder double.
                            writer.Write(d.HasValue);
                            if (d.HasValue)
                            {
                                writer.Write(d.Value);
                            }
                        }
                    }
                    SaveFile(id, serieName, ms.ToArray(), "application/octet-stream");
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            log.Debug("End");
        }
        /// <summary>
        /// Reads the layout written by AddFFTAttachment back into arrays, turning absent values
        /// into NaN, so the result uses non-nullable doubles. Truncated or foreign input throws
        /// from the reader and is not caught here.
        /// </summary>
        private static List<(DateTime Time, double[] Data)> RestoreFFTData(byte[] attach)
        {
            var data = new List<(DateTime Time, double[] Data)>();
            using (var ms = new MemoryStream(attach))
            using (var reader = new BinaryReader(ms))
            {
                var itemsCount = reader.ReadInt32();
                for (int i = 0; i < itemsCount; i++)
                {
                    // new DateTime(long) yields DateTimeKind.Unspecified whatever kind the
                    // original time had.
                    var time = new DateTime(reader.ReadInt64());
                    var arraySize = reader.ReadInt32();
                    var buffer = new double[arraySize];                        
                    for (int k = 0; k < arraySize; k++)
                    {
                        var hasValue = reader.ReadBoolean();
                        buffer[k] = hasValue ? reader.ReadDouble() : double.NaN;
                    }
                    data.Add((time, buffer));
                }
            }
            return data;
        }

        /// <summary>
        /// Starts one background download per non-WAV attachment, saving each file as text/plain
        /// under the project id and file name that Facility.GetFileFromUrl hands back. Each task
        /// waits for docInsertedTcs, so no file is fetched before the document exists. saveFileTcs
        /// reports that an attachment file was saved.
        /// </summary>
        private static void AddAttachments(string projectId, Document doc, List<SoundSessionAttachment>? attachments, TaskCompletionSource<bool> docInsertedTcs, TaskCompletionSource<bool> saveFileTcs)
        {
            log.Debug("Begin");
            try
            {
                var approfondimentiSoundSignal = attachments.Where(a => a.Type != "WAV");
                // With no attachments to fetch the source is completed at once, so anything
                // awaiting saveFileTcs does not block.
                if(approfondimentiSoundSignal.Count() == 0)
                {
                    saveFileTcs.SetResult(true);
                }
                foreach (var approfondimento in approfondimentiSoundSignal)
                {
                    // Fire-and-forget: this method returns before any download ends, and errors
                    // inside a task are only logged.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await docInsertedTcs.Task;
                            log.Debug("Doc inserted: " + doc.Name);
                            var ret = await Facility.GetFileFromUrl(approfondimento.Url, new object[] { projectId, approfondimento.FileName }, approfondimento.Attachment);
                            // The file is saved only when both echoed arguments, project id and
                            // file name, come back.
                            if (ret.args.Length == 2)
                            {
                                SaveFile(ret.args[0].ToString(), ret.args[1].ToString(), ret.fileCont, "text/plain");
                                saveFileTcs.TrySetResult(true);
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error(e);
                        }
                        return;
                    });
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            log.Debug("End");
        }

        /// <summary>
        /// Replaces the document's events with the given ones. The config entries map to MeasureDoc
        /// items, and each value interval with data becomes an EventValue whose pascal readings are
        /// converted to dB. Returns true only when at least one event was stored; with a null or
        /// empty config nothing changes and false is returned.
        /// </summary>
        private static bool AddEvents(Document doc, SoundSingleMeasureEvent events)
        {
            bool ret = false;
            if (events?.config?.Length > 0)
            {
                doc.EventConfigs = events.config.Select(ec => new MeasureDoc
                {
                    classe = ec.parameterClass,
                    CloudLabel = ec.label,
                    CloudMeasureId = ec.measureId,
                    type = ec.type,
                    integration = ec.integration,
                    Id = ec.id,
                    name = ec.label,
                    measureId = ec.measureId,
                    period = ec.period,
                }).ToList();
                // Clearing first means a repeated import replaces the events instead of appending
                // to them.
                doc.Events.Clear();
                for (int i = 0; i < events.values.Length; i++)
                {
                    if (events.values[i].data != null)
                    {
                        doc.Events.Add(new EventValue
                        {
                            Start = DateTimeExtension.UnixTimeStampToDateTime(events.values[i].fromTimestamp),
                            End = DateTimeExtension.UnixTimeStampToDateTime(events.values[i].toTimestamp),
                            Values = events.values[i].data.Values.Select(v => v.GetValueOrDefault().PascalToDb()).ToArray(),
                        });
                    }
                }
                ret = doc.Events.Count > 0;
            }
            return ret;
        }
        /// <summary>
        /// Adds one OctaveEventMeasureDoc per measureId whose config has exactly one entry and
        /// which the document does not yet hold. Existing entries are left untouched, so calling
        /// this again does not duplicate them. The result is true when any octave entry in the
        /// document, including earlier ones, holds values.
        /// </summary>
        private static bool AddThirdOctaveEvents(Document doc, Dictionary<string, SoundThirdOctaveMeasureEvent> events)
        {
            foreach (var measureId in events.Keys)
            {
                if (events.ContainsKey(measureId))
                {
                    var oeConfig = events[measureId].config;
                    if ((oeConfig.Length == 1) && (!doc.OctaveEvents.ContainsKey(measureId)))
                    {
                        doc.OctaveEvents.Add(measureId, new OctaveEventMeasureDoc
                        {
                            classe = oeConfig[0].parameterClass,
                            CloudLabel = oeConfig[0].label,
                            CloudMeasureId = oeConfig[0].measureId,
                            type = oeConfig[0].type,
                            integration = oeConfig[0].integration,
                            Id = oeConfig[0].id,
                            name = oeConfig[0].label,
                            measureId = oeConfig[0].measureId,
                            period = oeConfig[0].period,
                            bands = oeConfig[0].bands.ToList(),
                        });
                        for (int i = 0; i < events[measureId].values.Length; i++)
                        {
                            if (events[measureId].values[i].data != null)
                            {
                                doc.OctaveEvents[measureId].Values.Add(new EventOctaveValue
                                {
                                    Start = DateTimeExtension.UnixTimeStampToDateTime(events[measureId].values[i].fromTimestamp),
                                    End = DateTimeExtension.UnixTimeStampToDateTime(events[measureId].values[i].toTimestamp),
                                    Values = events[measureId].values[i].data?.Values.Select(v => (v?.ToList() ?? new List<double>()).PascalToDB().ToArray()).ToArray(),
                                });
                            }
                        }
                    }
                }
            }
            return doc.OctaveEvents.Count > 0 ? doc.OctaveEvents.Values.Any(e => e.Values.Count > 0) : false;
        }

        /// <summary>
        /// Same flow as AddThirdOctaveEvents for statistics events. Each measure keeps its class
        /// list, and its interval values are converted to dB into EventOctaveValue items. Returns
        /// true when any statistics entry in the document holds values.
        /// </summary>
        private static bool AddStatisticsEvents(Document doc, Dictionary<string, StatisticsEvent> events)
        {
            foreach (var measureId in events.Keys)
            {
                if (events.ContainsKey(measureId))
                {
                    var oeConfig = events[measureId].config;
                    if ((oeConfig.Length == 1) && (!doc.StatisticsEvents.ContainsKey(measureId)))
                    {
                        doc.StatisticsEvents.Add(measureId, new StatisticsMeasureDoc
                        {
                            classe = oeConfig[0].parameterClass,
                            CloudLabel = oeConfig[0].label,
                            CloudMeasureId = oeConfig[0].measureId,
                            type = oeConfig[0].type,
                            integration = oeConfig[0].integration,
                            Id = oeConfig[0].id,
                            name = oeConfig[0].label,
                            measureId = oeConfig[0].measureId,
                            period = oeConfig[0].period,
                            Classes = oeConfig[0].classes.ToArray(),
                        });
                        for (int i = 0; i < events[measureId].values.Length; i++)
                        {
                            if (events[measureId].values[i].data != null)
                            {
                                doc.StatisticsEvents[measureId].Values.Add(new EventOctaveValue
                                {
                                    Start = DateTimeExtension.UnixTimeStampToDateTime(events[measureId].values[i].fromTimestamp),
                                    End = DateTimeExtension.UnixTimeStampToDateTime(events[measureId].values[i].toTimestamp),
                                    Values = events[measureId].values[i].data?.Values.Select(v => (v?.ToList() ?? new List<double>()).PascalToDB().ToArray()).ToArray(),
                                });
                            }
                        }
                    }
                }
            }
            return doc.StatisticsEvents.Count > 0 ? doc.StatisticsEvents.Values.Any(e => e.Values.Count > 0) : false;
        }

        /// <summary>
        /// Fills doc.StatisticsTime per measureId in the same way as the statistics events, but
        /// each value carries a single timestamp rather than a start and end. Only measures with
        /// exactly one config entry that are not already present are added.
        /// </summary>
        private static bool AddStatisticsTime(Document doc, Dictionary<string, StatisticsTime> statistics)
        {
            foreach (var measureId in statistics.Keys)
            {
                if (statistics.ContainsKey(measureId))
                {
                    var config = statistics[measureId].config;
                    if ((config.Length == 1) && (!doc.StatisticsTime.ContainsKey(measureId)))
                    {
                        doc.StatisticsTime.Add(measureId, new StatisticsTimeMeasureDoc
                        {
                            classe = config[0].parameterClass,
                            CloudLabel = config[0].label,
                            CloudMeasureId = config[0].measureId,
                            type = config[0].type,
                            integration = config[0].integration,
                            Id = config[0].id,
                            name = config[0].label,
                            measureId = config[0].measureId,
                            period = config[0].period,
                            Classes = config[0].classes.ToArray(),
                        });
                        for (int i = 0; i < statistics[measureId].values.Length; i++)
                        {
                            if (statistics[measureId].values[i].data != null)
                            {
                                doc.StatisticsTime[measureId].Values.Add(new StatisticsTimeValue
                                {
                                    Timestamp = statistics[measureId].values[i].Timestamp.UnixTimeStampToDateTime(),
                                    Values = statistics[measureId].values[i].data?.Values.Select(v => (v?.ToList() ?? new List<double>()).ToArray()).ToArray(),
                                });
                            }
                        }
                    }
                }
            }
            return doc.StatisticsTime.Count > 0 ? doc.StatisticsTime.Values.Any(e => e.Values.Count > 0) : false;
        }

        /// <summary>
        /// Adds one GlobalValue per config entry, but only when there is exactly one value sample
        /// and its data count equals the config count. For example, 3 config entries with one
        /// sample holding 3 readings give 3 globals sharing that sample's timestamp. Returns true
        /// if doc.Globals holds anything, including entries added before this call.
        /// </summary>
        private static bool AddGlobals(Document doc, Singlemeasures globalMeasures)
        {
            if ((globalMeasures != null) && (globalMeasures.config?.Length > 0) &&
                (globalMeasures.values?.Length == 1) && (globalMeasures.values?[0].data?.Count == globalMeasures.config.Length))
            {                
                for (int i = 0; i < globalMeasures.config.Length; i++)
                {
                    var c = globalMeasures.config[i];
                    // A measureId missing from data yields the default value instead of throwing.
                    var v = globalMeasures.values[0].data?.GetValueOrDefault(globalMeasures.config[i].measureId);
                    var t = DateTimeExtension.UnixTimeStampToDateTime(globalMeasures.values[0].timestamp);
                    doc.Globals.Add(new GlobalValue
                    {
                        Classe = c.classe,
                        Integrazione = c.integration,
                        MeasureId = c.measureId,
                        Label = c.label,
                        Durata = TimeSpan.FromMilliseconds(c.period),
                        Ponderation = c.pond,
                        Formato = c.format,
                        Tipo = c.type,
                        Value = new[] { v },
                        InitialTimestamp = t,
                    });
                }
            }
            return doc.Globals.Count > 0;
        }

        /// <summary>
        /// Routes each series value either to the audio marker on the document, when it has WAVE
        /// attachments, or to a marker on the project. It resets AttachmentsStored and the shared
        /// counter, then starts a watcher that sets AttachmentsStored once the counter reaches the
        /// expected number of WAVE files or turns negative. With no series, AttachmentsStored is
        /// neither reset nor set.
        /// </summary>
        private static void AddMarkers(Dl5 dl5, Document doc, string projectId, TaskCompletionSource<bool> docInsertedTcs, Raven.Client.Documents.Session.IDocumentSession session)
        {
            log.Debug("Begin");
            if (dl5.SoundTimeSeries?.Count > 0)
            {
                AttachmentsStored.Reset();
                // Counts WAVE attachments over all values of all series; two values with 2 and 1
                // WAVE attachments give 3.
                int soundFilesNum = dl5.SoundTimeSeries.Select(sts => sts.values).Select(lv => lv.Select(v => v.attachments.Where(a => a.metadata.Container == "WAVE").Count())).SelectMany(c => c).Sum();
                // Reset before any audio task starts, since each task increments this counter.
                _numAudioFilesStored = 0;
                foreach (var sts in dl5.SoundTimeSeries)
                {
                    if(sts.values.Count > 0)
                    {
                        if (doc.Markers == null)
                        {
                            doc.Markers = new();
                        }
                        for (int i = 0; i < sts.values.Count; i++)
                        {
                            var waves = sts.values[i].attachments.Where(a => a.metadata.Container == "WAVE");
                            if ((waves?.Count() > 0))
                            {
                                AddSorgenteAudio(doc, projectId, docInsertedTcs, sts, i, waves);
                            }
                            else
                            {
                                // Changes to the project stay in the session until SaveChanges is
                                // called on it.
                                AddSorgente(doc, projectId, sts, i, session);
                            }
                        }

                    }
                }
                _ = Task.Run(() =>
                {
                    // Polls every 500 ms; -1 is set by AddSorgenteAudio on failure and ends the
                    // wait early.
                    while ((_numAudioFilesStored < soundFilesNum) && (_numAudioFilesStored >= 0))
                    {
                        Thread.Sleep(500);
                    }
                    AttachmentsStored.Set();
                    return;
                });
            }
            log.Debug("End");
        }

        /// <summary>
        /// Loads the project and appends the value's From and To interval, with a fresh GUID, to
        /// the project marker whose Id equals sts.id. When no such marker exists a new one is
        /// created holding that single interval. Errors are logged and not rethrown.
        /// </summary>
        private static void AddSorgente(Document doc, string projectId, Dl5SoundTimeSerie sts, int i, Raven.Client.Documents.Session.IDocumentSession session)
        {
            log.Debug("Begin");
            try
            {
                var prj = session.Load<Project>(projectId);
                if(prj != null)
                {
                    if (prj.Markers == null)
                    {
                        prj.Markers = new();
                    }
                    var mk = prj.Markers.FirstOrDefault(s => s.Id == sts.id);
                    var newInt = new MiriLia.NsUtility.IntervalloDateTime(sts.values[i].From, sts.values[i].To)
                    {
                        Id = Guid.NewGuid().ToString()
                    };
                    if (mk == null)
                    {
                        // A null series id or name is replaced by a new GUID or an empty string.
                        prj.Markers.Add(new Sorgente()
                        {
                            Id = sts.id ?? Guid.NewGuid().ToString(),
                            Name = sts.name ?? string.Empty,
                            Intervalli = new List<MiriLia.NsUtility.IntervalloDateTime>()
                            {
                                newInt,
                            },
                        });
                    }
                    else
                    {
                        mk.Intervalli.Add(newInt);
                    }
                }             
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            log.Debug("End");
        }

        /// <summary>
        /// Collects all audio intervals under a single document marker with the fixed id
        /// "#AAAAAAA#", creating it on first use. For each new interval it records the attachment
        /// in AudioSignal and starts a download, saved as audio/wav once docInsertedTcs completes.
        /// Unlike AddSorgente, any error here is rethrown to AddMarkers.
        /// </summary>
        private static void AddSorgenteAudio(Document doc, string projectId, TaskCompletionSource<bool> docInsertedTcs, Dl5SoundTimeSerie sts, int i, IEnumerable<Dl5SoundTimeSerieValueAttachment>? waves)
        {
            log.Debug("Begin");
            try
            {
                var mk = doc.Markers.FirstOrDefault(s => s.Id == "#AAAAAAA#");
                foreach (var wav in waves)
                {
                    if (mk == null)
                    {
                        mk = new Sorgente()
                        {
                            Id = "#AAAAAAA#",
                            Name = Sorgente.NAME_AUDIO,
                            Intervalli = new List<MiriLia.NsUtility.IntervalloDateTime>(),
                        };
                        doc.Markers.Add(mk);
                    }
                    // For example, series "S1", value index 2 and file "a.wav" give
                    // "S1[2][a.wav]"; this id also names the saved file.
                    string id = $"{sts.id}[{i}][{wav.name}]";
                    // An interval whose Start, End and file name already exist in the marker is
                    // not added again and its file is not downloaded.
                    if (!mk.Intervalli.Any(iv => (iv.Start == sts.values[i].From) && (iv.End == sts.values[i].To) && (iv.Name == wav.name)))
                    {
                        mk.Intervalli.Add(new MiriLia.NsUtility.IntervalloDateTime
                        {
                            Id = id,
                            Name = wav.name,
                            Start = sts.values[i].From,
                            End = sts.values[i].To,
                        });
                        mk.AudioSignal.Add(wav);
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await docInsertedTcs.Task;
                                log.Debug("Doc inserted: " + doc.Name);
                                var ret = await Facility.GetFileFromUrl(wav.url, new object[] { projectId, id }, wav.attachment);
                                if (ret.args.Length == 2)
                                {
                                    SaveFile(ret.args[0].ToString(), ret.args[1].ToString(), ret.fileCont, "audio/wav");
                                }
                                return;
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                            finally
                            {
                                // Increments even when the download fails, so the watcher in
                                // AddMarkers counts attempts rather than successes.
                                Interlocked.Increment(ref _numAudioFilesStored);
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e);
                // -1 makes the watcher in AddMarkers stop waiting and set AttachmentsStored.
                _numAudioFilesStored = -1;
                throw;
            }
            log.Debug("End");
        }

        /// <summary>
        /// For each config entry it gathers (time, value) pairs from the samples that contain that
        /// measureId and passes them to InsertNewMeasure. The result goes into mds, and its
        /// MeasureDoc into measuresDoc when not null. Returns true when the config is non-empty and
        /// mds holds entries, which may include entries added by earlier calls.
        /// </summary>
        private static bool AddSingleMeasuresOrGlobals(Raven.Client.Documents.Session.IDocumentSession session, Dl5 dl5, string name, List<(MeasureDoc Meas, string id, List<(DateTime Time, double?[] Data)> Data)> mds, Singlemeasures measures, List<MeasureRef> measuresRef, List<MeasureDoc> measuresDoc)
        {
            log.Debug("Begin");
            bool ret = false;
            if (measures?.config != null)
            {
                foreach (var sm in measures.config)
                {
                    var values = measures.values
                                           .Where(v => (v?.data != null) && v.data.ContainsKey(sm.measureId))
                                           .Select(v => (DateTimeExtension.UnixTimeStampToDateTime(v.timestamp), v.data[sm.measureId]))
                                           .ToList();
                    var newMesData = InsertNewMeasure(session, measuresRef, sm, values, name, dl5);
                    mds.Add(newMesData);
                    var md = newMesData.Meas;
                    if (md != null)
                    {
                        measuresDoc.Add(md);
                    }
                }
                ret = (measures.config.Length > 0) && (mds.Count > 0);
            }
            log.Debug("End");
            return ret;
        }

        /// <summary>
        /// Finds the stored document with metadata id idDoc in the loaded project and applies the
        /// id remapping to it.
        /// </summary>
        private static void SetId(Raven.Client.Documents.Session.IDocumentSession session, string idProject, (MeasureDoc doc, string measureId, List<(DateTime Time, double?[] Data)> Data) md, string idDoc)
        {
            var prj = session.Load<Project>(idProject);
            var doc = prj.Documents.FirstOrDefault(d => d.metadata.id == idDoc);
            SetId(md, doc);
        }
        /// <summary>
        /// Replaces the temporary id md.id with md.Meas.Id in each measure list of the document.
        /// Only the first match in each list is changed, and a null doc leaves everything
        /// untouched.
        /// </summary>
        private static void SetId((MeasureDoc Meas, string id, List<(DateTime Time, double?[] Data)> Data) md, Document doc)
        {
            if (doc != null)
            {
                var mr = doc.SingleMeasures.FirstOrDefault(m => m.Id == md.id);
                if (mr != null)
                {
                    mr.Id = md.Meas.Id;
                }
                mr = doc.ReportMeasures.FirstOrDefault(m => m.Id == md.id);
                if (mr != null)
                {
                    mr.Id = md.Meas.Id;
                }
                mr = doc.octaveMeasures.FirstOrDefault(m => m.Id == md.id);
                if (mr != null)
                {
                    mr.Id = md.Meas.Id;
                }
                mr = doc.thirdOctaveMeasures.FirstOrDefault(m => m.Id == md.id);
                if (mr != null)
                {
                    mr.Id = md.Meas.Id;
                }
                mr = doc.FFTMeasures.FirstOrDefault(m => m.Id == md.id);
                if (mr != null)
                {
                    mr.Id = md.Meas.Id;
                }
            }
        }

        /// <summary>
        /// Adds doc to the project with a new GUID id and saves the session. When a document with
        /// the same Name and FonoSN exists, the name gets a suffix. If the project cannot be
        /// loaded, the document is marked Duplicate and an empty id is returned; exceptions are
        /// logged and rethrown.
        /// </summary>
        protected static string InsertNewDocument(Raven.Client.Documents.Session.IDocumentSession session, Document doc, string idProject)
        {
            log.Debug("Begin");
            try
            {
                string retId = string.Empty;
                var prj = session.Load<Project>(idProject);
                if (prj != null)
                {
                    if (prj.Documents.Any(d => (d.Name == doc.Name) && (d.FonoSN == doc.FonoSN)))
                    {
                        log.Warn("Document already exists with the same Name and FonoSN");
                        var baseName = doc.Name;
                        // The starting suffix is the number of names containing the base name for
                        // this FonoSN. With "Run" and "Run_1" present it is 2, so "Run_2" is tried
                        // first.
                        var docCount = prj.Documents.Count(d => (d.Name.Contains(baseName)) && (d.FonoSN == doc.FonoSN));
                        doc.Name = baseName + "_" + docCount;
                        // If the tried suffix is already taken, the count is increased until a
                        // free name is found.
                        while (prj.Documents.Any(d => (d.Name == doc.Name) && (d.FonoSN == doc.FonoSN)))
                        {
                            doc.Name = baseName + "_" + ++docCount;
                        }
                    }
                    retId = Guid.NewGuid().ToString();
                    doc.metadata.id = retId;
                    prj.Documents.Add(doc);                                
                    // SaveChanges also writes any other pending changes in this session, such as
                    // project markers added by AddSorgente.
                    session.SaveChanges();
                }
                else
                {
                    doc.Status = DocumentStatus.Duplicate;
                }
                log.Debug("End");
                return retId;
            }
            catch (Exception e)
            {
                log.Error(e);
                throw;
            }
        }
    }
}
