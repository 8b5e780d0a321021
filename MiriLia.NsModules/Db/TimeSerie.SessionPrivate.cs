/*
 * Private side of the same class. PopulateDb turns a parsed Dl5 measurement into a Document whose
 * measures are stored as MeasureDoc or OctaveMeasureDoc entities and inserts it into the project.
 * Only after that does it write their rows as split time series or, for generic spectra, as a
 * binary attachment. Attachment and audio downloads run in background tasks that wait on the
 * import's _docInsertedEvent and end without saving when _failedDocEvents marks that import as
 * failed; _numAudioFilesStored and AttachmentsStored report when the audio downloads are done.
 * Other helpers rewrite measure references after ids change, keep report tables and screenshots in
 * step with the project's attachments, export and import measures as files, and read and merge
 * stored series.
 */
using System;
using NodaTime;
using System.Linq;
using System.Buffers;
using System.IO;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using MiriLia.NsUtility;
using Raven.Client.Documents.Conventions;
using Raven.Client.Documents.Indexes;
using System.Diagnostics;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using MiriLia.NsModules.Db;
using Console = System.Console;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Threading;
using Raven.Client.Documents.Commands.Batches;
using Raven.Client.Documents.Subscriptions;
using Raven.Client.Documents;
using Raven;
using Raven.Client.Documents.Linq;
using System.Numerics;
using Raven.Client.Documents.Operations;
using Raven.Client.Documents.Queries.TimeSeries;
using System.Linq.Expressions;
using System.Drawing;
using System.Data.SqlTypes;
using System.Data.Common;
using Raven.Client.Documents.Session;
using Raven.Client.Extensions;
using static System.Timers.Timer;
using Raven.Client.Documents.Operations.TimeSeries;
using System.Runtime.CompilerServices;
using System.Globalization;

#pragma warning disable SYSLIB0011 // Type or member is obsolete

namespace MiriLia.NsModules.Db
{
    /// <summary>
    /// TimeSerie : Classe che rappresenta il database delle misure con le time series e le interfacce di accesso alle misure;
    /// </summary>
    public partial class TimeSerie : SessionBase
    {
        /// <summary>
        /// Chunks of entries keyed by a start time. The parameterless MergeTimeSeries sorts them by
        /// that time and concatenates them, and ConcurrentBag lets several tasks add chunks without
        /// a lock.
        /// </summary>
        private static ConcurrentBag<(DateTime, Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] ent)> _timeSeriesEntries = new ConcurrentBag<(DateTime, Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] ent)>();
        /// <summary>
        /// Series and reference name used for impulse repetitions by SetImpulsi and
        /// InsertNewRipetizioniImpulsi.
        /// </summary>
        public static string NAME_SERIE_IMPULSE = "Impulsi";
        public static string NAME_SERIE_IMPULSE_ENG = "Impulses";

        public static string NAME_SERIE_MINIMALSPECTRE = "SpettroDeiMinimi";
        public static string NAME_SERIE_PERPERIODO = "PerPeriodo";
        public static string NAME_SERIE_RUNNINGLEQ = "RunningLeq";

        public static string ID_REPORT_DEFAULT = "REPORT_00000";
        /// <summary>
        /// Prefix of the floor map bitmaps; SavePlainMap stores floor 2 as PlainMapFloor_2.
        /// </summary>
        public static string ID_BITMAP_PLAINMAP = "PlainMapFloor";
        /// <summary>
        /// Compared with SoundSessionAttachment.Type in MergeWavs; AddAttachments tests the same
        /// literal text.
        /// </summary>
        public static string AUDIO_TYPE = "WAV";

        /// <summary>
        /// Maximum number of values per stored series part; wider rows are split into name[0],
        /// name[1], ...
        /// </summary>
        public static int MAX_VALUES = 32;

        /// <summary>
        /// Starts set, so waiters do not block before any import. AddMarkers resets it when an
        /// import has sound series, and its polling task sets it again once the audio downloads are
        /// all counted or one of them has failed.
        /// </summary>
        public static ManualResetEvent AttachmentsStored = new ManualResetEvent(true);
        /// <summary>
        /// Number of audio downloads handled for the current import, raised with Interlocked by
        /// each download continuation. AddSorgenteAudio writes -1 on failure, which ends the
        /// polling loop in AddMarkers.
        /// </summary>
        public static int _numAudioFilesStored = 0;
        /// <summary>
        /// Replaced with a new unset event at the start of every import. Background downloads
        /// capture the instance of their own import and wait on it, so their attachments are stored
        /// only after the document is saved; the failure table is keyed by this instance, so a
        /// failure marks only that import's tasks.
        /// </summary>
        private static ManualResetEvent _docInsertedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Events of imports that failed; tasks released by one of them end without saving.
        /// </summary>
        private static readonly ConditionalWeakTable<ManualResetEvent, object> _failedDocEvents = new ConditionalWeakTable<ManualResetEvent, object>();
        /// <summary>
        /// Serializes PopulateDb, so that only one import at a time replaces _docInsertedEvent and
        /// resets the audio counter.
        /// </summary>
        private static object _populateDbLock = new object();

        #region General FUNCTIONALITIES

        /// <summary>
        /// Name of one part of a split series; LAeq and 1 give LAeq[1], and the default index 0
        /// names the first part.
        /// </summary>
        private static string GetTimeSerieName(string prefix, int index = 0) => $"{prefix}[{index}]";
        #endregion


        #region ManageProjects

        #region CreationAndUpdateOfProjects
        /// <summary>
        /// Stores the project under the id Name/ from GetProjectId and returns the same instance,
        /// which the session now tracks.
        /// </summary>
        private static Project StoreNewProject(Project project, IDocumentSession session)
        {
            var id = GetProjectId(project);
            session.Store(project, id);
            return project;
        }

        #endregion CreationAndUpdateOfProjects

        /// <summary>
        /// Rebuilds MapId from scratch. Each floor image is stored through SaveBitmap as
        /// PlainMapFloor_floor, and the name it returns is recorded for that floor. The project is
        /// then saved with savePlainMap set to false, which stops SaveProject from calling back
        /// into this method.
        /// </summary>
        private static void SavePlainMap(Project project)
        {
            if (project?.Building?.Map?.Count > 0)
            {
                project.Building.MapId = new Dictionary<int, string>();
                foreach (int i in project.Building.Map.Keys)
                {
                    var id = SaveBitmap(project.Id, ID_BITMAP_PLAINMAP, i, project.Building.Map[i]);
                    if (!string.IsNullOrEmpty(id))
                    {
                        project.Building.MapId.Add(i, id);
                    }
                }
                SaveProject(project, false);
            }
        }

        /// <summary>
        /// Project ids are the name followed by a slash, e.g. Site A/, which the server completes
        /// with a unique suffix on store.
        /// </summary>
        private static string GetProjectId(Project project) => project.Name + "/";

        #region ManagementMeasurements
        /// <summary>
        /// Sets the octave measure's Id to the prefix from GetMeasureId, e.g. Mis1/LAeq 125/, and
        /// returns the full tuple, whose third item is that id. The band count goes in as the
        /// ponderation argument.
        /// </summary>
        private static (string, string, string) GetOctaveId(OctaveMeasureDoc omd, string docName)
        {
            var ct = GetMeasureId(omd.measureId, omd.bands.Count.ToString(), omd.period, docName);
            omd.Id = ct.Item3;
            return ct;
        }

        #endregion ManagementMeasurements

        #endregion


        #region RemoveAndUpdate
        /// <summary>
        /// Eliminazzione di un document;
        /// </summary>
        /// <param name="document"></param>
        private static void RemoveDocument(IDocumentSession session, Document document)
        {
            // Deletes the measures of every list and then the document id. With a caller's session
            // the deletions wait for that session's SaveChanges; with null, a session is opened,
            // saved and disposed here. A null measure list throws, and the finally still disposes
            // a session opened here.
            bool opened = false;
            try
            {
                if (session == null)
                {
                    session = Store.OpenSession(Options);
                    opened = true;
                }
                foreach (MeasureRef mes in document.octaveMeasures)
                {
                    session.Delete(mes.Id);
                }
                foreach (MeasureRef mes in document.SingleMeasures)
                {
                    session.Delete(mes.Id);
                }
                foreach (MeasureRef mes in document.ReportMeasures)
                {
                    session.Delete(mes.Id);
                }
                foreach (MeasureRef mes in document.thirdOctaveMeasures)
                {
                    session.Delete(mes.Id);
                }
                foreach (var mes in document.FFTMeasures)
                {
                    session.Delete(mes.Id);
                }
                foreach (var mes in document.MisurePerPeriodo)
                {
                    session.Delete(mes.Id);
                }
                // The document id is deleted along with the measure ids, FFT and per-period
                // measures included.
                session.Delete(document.metadata.id);
                if (opened)
                {
                    session.SaveChanges();
                }
            }
            finally
            {
                if (opened)
                {
                    session.Dispose();
                }
            }
        }
        #endregion RemoveAndUpdate



        protected static Document PopulateDb(Dl5 dl5, string idProject, string name)
        {
            // The whole import holds the lock, so the static event and counters belong to one
            // import at a time.
            lock (_populateDbLock)
            {
                BaseLogged.log.Debug("Begin");
                try
                {
                    // A fresh unset event per import: the downloads started below wait on it, so
                    // their attachments are not stored before this document exists.
                    _docInsertedEvent = new ManualResetEvent(false);

                    // Consecutive WAV recordings are merged first, using the sound series named
                    // wav in any case, so the document's Attachments list holds the merged files.
                    dl5.Attachments = MergeWavs(dl5.Attachments, dl5.SoundTimeSeries.FirstOrDefault(sts => string.Equals(sts.name, "wav", StringComparison.InvariantCultureIgnoreCase)));
                    //Creazione del documento
                    Document doc = new Document()
                    {
                        Application = dl5.Application,

                        RecordTime = dl5.createdAt,
                        Name = name ?? string.Empty,
                        OriginalPath = dl5.File ?? string.Empty,
                        Workspace = dl5.WorkspaceId ?? string.Empty,
                        MeasureType = dl5.MeasureType,
                        SourcePositionRead = dl5.SourcePosition,
                        Notes = dl5.Notes,
                        Attachments = dl5.Attachments.ToList(),
                        Intervallo = new IntervalloDateTime()
                        {
                            Id = Guid.NewGuid().ToString(),
                            Start = dl5.minTimestamp,
                            End = dl5.maxTimestamp
                        }
                    };

                    // Each stored measure is queued with its original id and its rows. The rows
                    // are written only after InsertNewDocument has saved the measure documents.
                    List<(MeasureDoc md, string oldMeasureId, List<(DateTime, double?[])> values)> mds = new List<(MeasureDoc md, string oldMeasureId, List<(DateTime, double?[])> values)>();
                    using (var session = Store.OpenSession(Options))
                    {
                        // Starts background downloads of non-WAV attachments; they wait on the
                        // event that is set after the final save.
                        AddAttachments(idProject, doc, dl5.Attachments, _docInsertedEvent);
                        AddEvents(doc, dl5.Events);
                        AddThirdOctaveEvents(doc, dl5.ThirdOctaveEvents);
                        AddStatisticsEvents(doc, dl5.StatisticsEvents);
                        AddStatisticsTime(doc, dl5.StatisticsTime);
                        AddGlobals(doc, dl5.globalMeasures);
                        // Report measures go through GetMeasureId before single ones, so when a
                        // report and a single measure share name and period, the report measure
                        // gets the unnumbered name.
                        AddSingleMeasuresOrGlobals(session, dl5, name, mds, dl5.reportMeasures, doc.ReportMeasures, doc.ReportMeasuresDoc);
                        AddSingleMeasuresOrGlobals(session, dl5, name, mds, dl5.singleMeasures, doc.SingleMeasures, doc.SingleMeasuresDoc);
                        AddThirdOctave(dl5, name, doc, mds, session);
                        AddOctave(dl5, name, doc, mds, session);
                        // Audio intervals go to a marker on the document, and plain intervals to
                        // markers on the project loaded in this session. This step also starts the
                        // audio downloads and the task that sets AttachmentsStored.
                        AddMarkers(dl5, doc, idProject, _docInsertedEvent, session);
                        AddFFT(dl5, name, doc, mds, session);
                        // Gives the document a new GUID id, adds it to the project and saves. That
                        // save also writes the measure documents stored so far and lets the server
                        // complete their ids that end in a slash.
                        InsertNewDocument(session, doc, idProject);
                        foreach (var md in mds)
                        {
                            if (md.md != null)
                            {
                                // The series base name is the measure's parameter, its label, when
                                // one is set, and otherwise its measure id.
                                string serieName = string.IsNullOrEmpty(md.md.parameter) ? md.md.measureId : md.md.parameter;
                                // GENERIC spectra, which AddFFT produces, are written as a binary
                                // attachment; every other measure becomes split time series
                                // name[0], name[1], ...
                                if (md.md is OctaveMeasureDoc om && om.spectreType == SpectreType.GENERIC.ToString())
                                {
                                    AddFFTAttachment(session, md.values, md.md.Id, serieName);
                                }
                                else
                                {
                                    AddTimeSerie(session, md.values, md.md.Id, serieName);
                                }
                                // After the save in InsertNewDocument, md.md.Id holds the
                                // completed id, while oldMeasureId still holds the prefix the
                                // references were created with. SetId therefore rewrites those
                                // references in the project's copy of the document.
                                SetId(session, idProject, md, doc.metadata.id);
                            }
                        }

                        // Writes the appended series and the rewritten references; FFT attachments
                        // were already saved through SaveFile's own session.
                        session.SaveChanges();

                        // Set here after SaveChanges succeeds; if an earlier step throws, the
                        // catch marks it as failed and sets it, so waiting tasks end without saving.
                        _docInsertedEvent.Set();

                    }
                    BaseLogged.log.Debug("End");
                    return doc;
                }
                catch (Exception ex)
                {
                    // The event is marked as failed before it is set, so no waiting task can wake
                    // up without seeing the mark; the exception then reaches the caller.
                    _failedDocEvents.AddOrUpdate(_docInsertedEvent, new object());
                    _docInsertedEvent.Set();
                    BaseLogged.log.Error(ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Joins consecutive WAV recordings into one file per run. Recordings are ordered by start
        /// time and each is written to the temp folder. They are grouped while each one starts no
        /// more than 1 ms after the previous one ends, and SaveWave merges each group into its
        /// first file. The result keeps only the attachments that start a group, and audio.values
        /// is replaced by one value per group. Any error is logged and the original list is
        /// returned.
        /// </summary>
        private static List<SoundSessionAttachment> MergeWavs(List<SoundSessionAttachment> attachments, Dl5SoundTimeSerie audio)
        {
            BaseLogged.log.Debug("Begin");
            string tempDir = null;
            var res = attachments;
            List<Dl5SoundTimeSerieValue> values = new List<Dl5SoundTimeSerieValue>();
            try
            {
                // Without audio values or attachments there is nothing to merge, and the list is
                // returned as it came.
                if (audio == null || audio.values == null || audio.values.Count == 0 || attachments == null || attachments.Count == 0)
                {
                    BaseLogged.log.Debug("End");
                    return res;
                }
                DateTime lastEnd = DateTime.MinValue;
                Dl5SoundTimeSerieValue firstVal = null;

                List<string> listToMerge = new List<string>();
                List<int> newIndexes = new List<int> { 0 };
                List<string> fileToRemove = new List<string>();

                var wavs = audio.values.OrderBy(a => a.From).ToList();

                // wavs[i] and att[i] refer to the same recording: attachment i is sorted by the
                // start time of audio value i, so the attachments are taken to be in the same
                // order as the values.
                var att = attachments.Select((att, index) => new { att, index }).OrderBy(v => audio.values[v.index].From).Select(a => a.att).ToList();

                for (int i = 0; i < att.Count; i++)
                {
                    var wav = att[i];
                    var val = wavs[i];
                    if (wav.Type == AUDIO_TYPE && wav.Attachment != null)
                    {

                        if (tempDir == null)
                        {
                            tempDir = System.IO.Path.GetTempPath();
                        }

                        // The file name is reduced to its last component and joined to the temp
                        // folder. A name that does not resolve to a file directly inside that
                        // folder, an empty one for instance, is rejected with
                        // InvalidDataException, which the catch turns into returning the original
                        // list.
                        string tempRoot = Path.GetFullPath(tempDir);
                        if (!tempRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            tempRoot += Path.DirectorySeparatorChar;
                        }
                        string filePath = Path.GetFullPath(Path.Combine(tempRoot, Path.GetFileName(wav.FileName ?? string.Empty)));
                        if (!filePath.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase) || filePath.Length <= tempRoot.Length)
                        {
                            throw new InvalidDataException($"Invalid attachment file name: {wav.FileName}");
                        }
                        File.WriteAllBytes(filePath, wav.Attachment);
                        // A new group starts when the gap exceeds 1 ms. After a previous end of
                        // 10:00:05.000, a start of 10:00:05.001 stays in the same group, while a
                        // start of 10:00:06 begins a new one.
                        if (lastEnd != DateTime.MinValue && (val.From - lastEnd) > TimeSpan.FromTicks(TimeSpan.TicksPerMillisecond * 1) && listToMerge.Count > 0)
                        {
                            SaveWave(att, values, ref lastEnd, ref firstVal, listToMerge, newIndexes, i, val, filePath);
                        }
                        else
                        {
                            // Later files of a group are deleted after merging; the first file is
                            // kept because the merge writes into it.
                            if (listToMerge.Count > 0)
                            {
                                fileToRemove.Add(filePath);
                            }
                            else
                            {
                                firstVal = val;
                            }

                            listToMerge.Add(filePath);
                            lastEnd = val.To;

                        }
                    }
                }

                // Flushes the last group; val is null, so no new group is opened. When there is no
                // WAV recording at all, listToMerge is empty and First throws, so the catch
                // returns the original list.
                SaveWave(att, values, ref lastEnd, ref firstVal, listToMerge, newIndexes, att.Count - 1, null, listToMerge.First());

                // Only the attachments at group-start positions remain, each now named after its
                // merged file.
                res = att.Where((a, index) => newIndexes.Contains(index)).ToList();
                fileToRemove.ForEach(fileToDeleted =>
                {
                    try
                    {
                        if (File.Exists(fileToDeleted))
                        {
                            File.Delete(fileToDeleted);
                        }
                    }
                    catch { }
                });


                audio.values = values;
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error(ex);
            }
            BaseLogged.log.Debug("End");

            return res;
        }

        /// <summary>
        /// Closes the current group. When there are several files, they are merged into the first
        /// one, and the attachment where the group started takes the merged file's name. One value
        /// is then added, spanning from the group's first start to lastEnd, with the merged bytes
        /// and the first attachment's name, url and metadata. Given a val, a new group begins at
        /// index i with fileName as its first file.
        /// </summary>
        private static void SaveWave(List<SoundSessionAttachment> attachments, List<Dl5SoundTimeSerieValue> newValues, ref DateTime lastEnd, ref Dl5SoundTimeSerieValue firstVal, List<string> listToMerge, List<int> newIndexes, int i, Dl5SoundTimeSerieValue val, string fileName)
        {
            if (firstVal == null)
            {
                firstVal = val;
            }

            var savedMergeFile = listToMerge.First();
            if (listToMerge.Count > 1)
            {
                savedMergeFile = Facility.MergeWavFiles(listToMerge.ToArray(), savedMergeFile);
            }

            listToMerge.Clear();
            listToMerge.Add(fileName);
            // The last entry of newIndexes is where the group being written started.
            attachments[newIndexes[newIndexes.Count - 1]].FileName = Path.GetFileName(savedMergeFile);

            Dl5SoundTimeSerieValue mergedValue = new Dl5SoundTimeSerieValue()
            {
                attachments = [
                    new Dl5SoundTimeSerieValueAttachment()
                    {
                        attachment = System.IO.File.ReadAllBytes(savedMergeFile),
                        name = firstVal.attachments[0].name,
                        url = firstVal.attachments[0].url,
                        metadata = firstVal.attachments[0].metadata
                    }
                ],
                From = firstVal.From,
                To = lastEnd
            };

            newValues.Add(mergedValue);

            if (val != null)
            {
                lastEnd = val.To;
                firstVal = val;
                newIndexes.Add(i);
            }
        }



        /// <summary>
        /// Writes FFT rows as one binary attachment on the measure document: an Int32 row count,
        /// then for each row the Int64 ticks, an Int32 length and, for every value, a Boolean
        /// presence flag followed by the double when present. One row [1.5, null] takes 4 + 8 + 4 +
        /// 9 + 1 = 26 bytes. Errors are logged, not thrown, so the import goes on without this
        /// data.
        /// </summary>
        private static void AddFFTAttachment(IDocumentSession session, List<(DateTime, double?[])> data, string id, string serieName)
        {
            BaseLogged.log.Debug("Begin");

            try
            {
                using (var ms = new MemoryStream())
                {
                        using (var writer = new BinaryWriter(ms))
                        {
                            writer.Write(data.Count); // Numero totale di array
                            foreach ((DateTime time,double?[] values) d in data)
                            {
                                writer.Write(d.time.Ticks);
                                writer.Write(d.values.Length); // Lunghezza dell'array
                                foreach (var v in d.values)
                                {
                                    writer.Write(v.HasValue);
                                    if (v.HasValue)
                                    {
                                        writer.Write(v.Value);
                                    }
                                }
                            }
                            // SaveFile uses its own session and saves at once, so the attachment
                            // exists before PopulateDb's final save.
                            SaveFile(id, serieName, ms.ToArray(), "application/octet-stream");
                    }
                }
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error(ex);
            }
            BaseLogged.log.Debug("End");
        }

        /// <summary>
        /// Reverses AddFFTAttachment's layout. Absent values come back as NaN, and a short buffer
        /// makes the reader throw EndOfStreamException.
        /// </summary>
        private static List<(DateTime, double[])> RestoreFFTData(byte[] attach)
        {
            List<(DateTime, double[])> ret = new List<(DateTime, double[])>();
            using (var ms = new MemoryStream(attach))
            {
                using (var reader = new BinaryReader(ms))
                {
                    int totalArrays = reader.ReadInt32(); // Numero totale di array
                    for (int i = 0; i < totalArrays; i++)
                    {
                        var time = new DateTime(reader.ReadInt64());
                        int length = reader.ReadInt32(); // Lunghezza dell'array
                        double[] values = new double[length];
                        for(int ii=0;ii<length;ii++) {
                            var valid = reader.ReadBoolean();
                            values[ii] = valid ? reader.ReadDouble() : double.NaN;
                        }
                        ret.Add((time, values));
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// Non-WAV attachments are downloaded in background tasks; GetFileFromUrl is handed the
        /// url, the project id and file name as state, and the bytes already in the attachment.
        /// Each continuation waits for this import's event and gives up when the import failed.
        /// Otherwise it stores the bytes as a text/plain project attachment under the file name.
        /// The method returns before any download finishes.
        /// </summary>
        private static void AddAttachments(string projectId, Document doc, List<SoundSessionAttachment> attachments, ManualResetEvent docInsertedEvent)
        {
            BaseLogged.log.Debug("Begin");
            try
            {
                foreach (var attachment in attachments.Where(a => a.Type != "WAV"))
                {
                    System.Threading.Tasks.Task.Run(() => Facility.GetFileFromUrl<byte[]>(attachment.Url, new object[] { projectId, attachment.FileName }, attachment.Attachment)).ContinueWith(task =>
                    {
                        docInsertedEvent.WaitOne();
                        if (_failedDocEvents.TryGetValue(docInsertedEvent, out _))
                        {
                            return;
                        }
                        // The state array comes back with the result, and only a pair of project
                        // id and file name leads to a save.
                        if (task.Result.Item2.Length == 2)
                        {
                            SaveFile(task.Result.Item2[0].ToString(), task.Result.Item2[1].ToString(), task.Result.Item1, "text/plain");
                        }

                    });
                }
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error(ex);
            }
            BaseLogged.log.Debug("End");
        }

        /// <summary>
        /// Event configurations become MeasureDoc entries. Each event value with data becomes an
        /// EventValue with its Unix timestamps converted and its values converted from pascal to
        /// dB, a missing value entering the conversion as 0. The list is cleared first, so the
        /// document holds only this file's events.
        /// </summary>
        private static void AddEvents(Document doc, SoundSingleMeasureEvent events)
        {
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
                    period = ec.period

                }).ToList();
                doc.Events.Clear();
                for (int i = 0; i < events.values.Length; i++)
                {
                    if (events.values[i].data != null)
                    {
                        doc.Events.Add(new EventValue() { Start = events.values[i].fromTimestamp.UnixTimeStampToDateTime(), End = events.values[i].toTimestamp.UnixTimeStampToDateTime(), Values = events.values[i].data.Values.Select(v => FunzioniMatematiche.PascalToDb(v.GetValueOrDefault(), 1)).ToArray() });
                    }
                }
            }
        }

        /// <summary>
        /// Adds one spectral event series per id whose configuration has exactly one entry and that
        /// the document does not hold yet. Each value's band arrays are converted from pascal to
        /// dB, and a null array gives an empty one.
        /// </summary>
        private static void AddThirdOctaveEvents(Document doc, Dictionary<string, SoundThirdOctaveMeasureEvent> events)
        {
            foreach (string id in events.Keys)
            {
                if (events.ContainsKey(id))
                {
                    var tomeConfig = events[id].config;
                    if (tomeConfig.Length == 1 && !doc.OctaveEvents.ContainsKey(id))
                    {
                        doc.OctaveEvents.Add(id,
                            new OctaveEventMeasureDoc
                            {
                                classe = tomeConfig[0].parameterClass,
                                CloudLabel = tomeConfig[0].label,
                                CloudMeasureId = tomeConfig[0].measureId,
                                type = tomeConfig[0].type,
                                integration = tomeConfig[0].integration,
                                Id = tomeConfig[0].id,
                                name = tomeConfig[0].label,
                                measureId = tomeConfig[0].measureId,
                                period = tomeConfig[0].period,
                                bands = tomeConfig[0].bands.ToList()
                            }
                         );

                        for (int i = 0; i < events[id].values.Length; i++)
                        {
                            if (events[id].values[i].data != null)
                            {
                                doc.OctaveEvents[id].Values.Add(new EventOctaveValue() { Start = events[id].values[i].fromTimestamp.UnixTimeStampToDateTime(), End = events[id].values[i].toTimestamp.UnixTimeStampToDateTime(), Values = events[id].values[i].data?.Values?.Select(v => FunzioniMatematiche.PascalToDB(v?.ToList() ?? new List<double>(), 1).ToArray()).ToArray() });
                            }
                        }
                    }
                }

            }
        }


        /// <summary>
        /// Same shape as AddThirdOctaveEvents, for statistics events carrying the configuration's
        /// classes.
        /// </summary>
        private static void AddStatisticsEvents(Document doc, Dictionary<string, StatisticsEvent> events)
        {
            foreach (string id in events.Keys)
            {
                if (events.ContainsKey(id))
                {
                    var config = events[id].config;
                    if (config.Length == 1 && !doc.StatisticsEvents.ContainsKey(id))
                    {
                        doc.StatisticsEvents.Add(id,
                            new StatisticsMeasureDoc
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
                                Classes = config[0].classes.ToArray()
                            }
                         );

                        for (int i = 0; i < events[id].values.Length; i++)
                        {
                            if (events[id].values[i].data != null)
                            {
                                doc.StatisticsEvents[id].Values.Add(new EventOctaveValue() { Start = events[id].values[i].fromTimestamp.UnixTimeStampToDateTime(), End = events[id].values[i].toTimestamp.UnixTimeStampToDateTime(), Values = events[id].values[i].data?.Values?.Select(v => FunzioniMatematiche.PascalToDB(v?.ToList() ?? new List<double>(), 1).ToArray()).ToArray() });
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Same shape for time statistics, except that the values are copied as they are, without
        /// the dB conversion.
        /// </summary>
        private static void AddStatisticsTime(Document doc, Dictionary<string, StatisticsTime> statistics)
        {
            foreach (string id in statistics.Keys)
            {
                if (statistics.ContainsKey(id))
                {
                    var config = statistics[id].config;
                    if (config.Length == 1 && !doc.StatisticsTime.ContainsKey(id))
                    {
                        doc.StatisticsTime.Add(id,
                            new StatisticsTimeMeasureDoc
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
                                Classes = config[0].classes.ToArray()
                            }
                         );

                        for (int i = 0; i < statistics[id].values.Length; i++)
                        {
                            if (statistics[id].values[i].data != null)
                            {
                                doc.StatisticsTime[id].Values.Add(new StatisticsTimeValue() { Timestamp = statistics[id].values[i].Timestamp.UnixTimeStampToDateTime(), Values = statistics[id].values[i].data?.Values?.Select(v => (v?.ToList() ?? new List<double>()).ToArray()).ToArray() });
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Globals are taken only when there is exactly one values row and its data hold as many
        /// entries as there are configurations. Each configuration then yields one GlobalValue
        /// whose value is looked up by measure id, or null when absent. A period of 1000 gives a
        /// Durata of one second, and every value is stamped with the document's record time.
        /// </summary>
        private static void AddGlobals(Document doc, Singlemeasures globalMeasures)
        {
            if (globalMeasures != null)
            {
                if (globalMeasures.config?.Length > 0)
                {
                    if (globalMeasures.values?.Length == 1)
                    {
                        if (globalMeasures.values[0].data?.Count == globalMeasures.config.Length)
                        {

                            for (int i = 0; i < globalMeasures.config.Length; i++)
                            {
                                var conf = globalMeasures.config[i];
                                var dataValue = globalMeasures.values[0].data?.GetValueOrDefault(globalMeasures.config[i].measureId);
                                doc.Globals.Add(new GlobalValue()
                                {
                                    Classe = conf.classe,
                                    Integrazione = conf.integration,
                                    MeasureId = conf.measureId,
                                    Label = conf.label,
                                    Durata = TimeSpan.FromMilliseconds(conf.period),
                                    Ponderation = conf.pond,
                                    Formato = conf.format,
                                    Tipo = conf.type,
                                    Value = new double?[] { dataValue },
                                    InitialTimestamp = doc.RecordTime
                                });
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// The expected audio count is the number of WAVE attachments over all sound values. Each
        /// value with WAVE attachments becomes an interval of the document's audio marker, and any
        /// other value a marker interval on the project. A background task then polls every 500 ms
        /// until the counter reaches the expected count or turns negative, and then sets
        /// AttachmentsStored. With three WAVE files it is set after the third continuation
        /// finishes; with none, at once.
        /// </summary>
        private static void AddMarkers(Dl5 dl5, Document doc, string projectId, ManualResetEvent docInsertedEvent, IDocumentSession session)
        {
            BaseLogged.log.Debug("Begin");
            if (dl5.SoundTimeSeries?.Count > 0)
            {
                AttachmentsStored.Reset();
                var soundFilesNum = dl5.SoundTimeSeries
                    .Select(sts => sts.values)
                    .Select(lv => lv.Select(v => v.attachments.Where(a => a.metadata.Container == "WAVE").Count()))
                    .SelectMany(c => c)
                    .Sum();

                _numAudioFilesStored = 0;
                foreach (Dl5SoundTimeSerie sts in dl5.SoundTimeSeries)
                {
                    if (sts.values.Count > 0)
                    {
                        if (doc.Markers == null)
                        {
                            doc.Markers = new List<Sorgente>();
                        }

                        for (int i = 0; i < sts.values.Count; i++)
                        {
                            var wavs = sts.values[i].attachments.Where(a => a.metadata.Container == "WAVE");
                            if (wavs != null && wavs.Count() > 0)
                            {
                                AddSorgenteAudio(doc, projectId, docInsertedEvent, sts, i, wavs);
                            }
                            else
                            {
                                AddSorgente(doc, projectId, sts, i, session);
                            }
                        }
                    }
                }

                Task.Run(() =>
                {
                    while (_numAudioFilesStored < soundFilesNum && _numAudioFilesStored >= 0)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    AttachmentsStored.Set();
                });
            }
            BaseLogged.log.Debug("End");
        }

        /// <summary>
        /// Intervals without audio go to the project's markers, not the document's. The marker with
        /// the series id gets a new interval; if there is none, a marker is created with that id,
        /// or with a GUID when the id is null. The project is tracked by the import session, so
        /// PopulateDb's save writes the change. Errors are logged and swallowed.
        /// </summary>
        private static void AddSorgente(Document doc, string projectId, Dl5SoundTimeSerie sts, int i, IDocumentSession session)
        {
            BaseLogged.log.Debug("Begin");
            try
            {
                Project p = session.Load<Project>(projectId);
                if (p != null)
                {
                    if (p.Markers == null)
                    {
                        p.Markers = new List<Sorgente>();
                    }

                    var s = p.Markers.FirstOrDefault(s => s.Id == sts.id);


                    {
                        IntervalloDateTime iv = new IntervalloDateTime(sts.values[i].From, sts.values[i].To) { Id = Guid.NewGuid().ToString() };
                        if (s == null)
                        {
                            p.Markers.Add(new Sorgente() { Id = sts.id ?? Guid.NewGuid().ToString(), Name = sts.name ?? string.Empty, Intervalli = new List<IntervalloDateTime>() { iv } });
                        }
                        else
                        {
                            s.Intervalli.Add(iv);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error(ex);
            }
            BaseLogged.log.Debug("End");
        }

        /// <summary>
        /// Every audio interval of the document goes to one marker with a fixed id, created on
        /// first use. The interval id combines the series id, value index and file name, e.g.
        /// s1[0][a.wav]. Each new interval also gets its file downloaded in the background and
        /// stored as an audio/wav project attachment named by that id, once this import's event is
        /// set. A failure here sets the counter to -1, so the polling task ends, and rethrows.
        /// </summary>
        private static void AddSorgenteAudio(Document doc, string projectId, ManualResetEvent docInsertedEvent, Dl5SoundTimeSerie sts, int i, IEnumerable<Dl5SoundTimeSerieValueAttachment> waves)
        {
            BaseLogged.log.Debug("Begin");
            try
            {
                //Con la versione attuale ci sarà un solo sorgente Audio;

                Sorgente sr = doc.Markers.FirstOrDefault(s => s.Id == "#AAAAAAA#");
                foreach (var wav in waves)
                {
                    if (sr == null)
                    {
                        sr = new Sorgente() { Id = "#AAAAAAA#", Name = Sorgente.NAME_AUDIO, Intervalli = new List<IntervalloDateTime>() };
                        doc.Markers.Add(sr);
                    }

                    string id = $"{sts.id}[{i}][{wav.name}]";
                    // An interval is skipped only when one with the same id is there, so every
                    // file is downloaded and counted.
                    if (!sr.Intervalli.Any(iv => iv.Id == id))
                    {
                        sr.Intervalli.Add(new IntervalloDateTime() { Id = id, Name = wav.name, Start = sts.values[i].From, End = sts.values[i].To });
                        sr.AudioSignal.Add(wav);
                        System.Threading.Tasks.Task.Run(() => Facility.GetFileFromUrl<byte[]>(wav.url, new object[] { projectId, id }, wav.attachment)).ContinueWith(task =>
                        {
                            docInsertedEvent.WaitOne();
                            try
                            {
                                if (_failedDocEvents.TryGetValue(docInsertedEvent, out _))
                                {
                                    return;
                                }
                                if (task.IsFaulted)
                                {
                                    BaseLogged.log.Error(task.Exception);
                                }
                                else
                                {
                                    if (task.Result.Item2.Length == 2)
                                    {
                                        SaveFile(task.Result.Item2[0].ToString(), task.Result.Item2[1].ToString(), task.Result.Item1, "audio/wav");
                                    }
                                }
                            }
                            finally
                            {
                                // Counted even on failure, so the waiter in AddMarkers can finish.
                                Interlocked.Increment(ref _numAudioFilesStored);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error(ex);
                _numAudioFilesStored = -1;
                throw;
            }
            BaseLogged.log.Debug("End");
        }

        /// <summary>
        /// Same flow as AddOctave for scalar measures: rows carrying the measure id are picked, and
        /// InsertNewMeasure stores the MeasureDoc, adds its reference to measuresRef and returns
        /// the rows wrapped as one-value arrays.
        /// </summary>
        private static void AddSingleMeasuresOrGlobals(IDocumentSession session, Dl5 dl5, string name, List<(MeasureDoc md, string oldMeasureId, List<(DateTime, double?[])> values)> mds, Singlemeasures measures, List<MeasureRef> measuresRef, List<MeasureDoc> measuresDoc)
        {
            BaseLogged.log.Debug("Begin");
            if (measures?.config != null)
            {
                foreach (var sm in measures.config)
                {
                    var smValues = measures.values.Where(v => v?.data != null && v.data.ContainsKey(sm.measureId)).Select(
                        v => (v.timestamp.UnixTimeStampToDateTime(),
                               v.data[sm.measureId])
                               )?.ToList();

                    var md = InsertNewMeasure(session, measuresRef, sm, smValues, name, dl5);
                    mds.Add(md);
                    MeasureDoc m = md.md as MeasureDoc;
                    if (m != null)
                    {
                        measuresDoc.Add(m);
                    }
                }
            }
            BaseLogged.log.Debug("End");
        }

        /// <summary>
        /// The project is tracked by the session, so the document found here is the same instance
        /// PopulateDb added.
        /// </summary>
        private static void SetId(IDocumentSession session, string idProject, (MeasureDoc md, string oldMeasureId, List<(DateTime, double?[])> values) md, string idDoc)
        {
            var doc = session.Load<Project>(idProject).Documents.FirstOrDefault(d => d.metadata.id == idDoc);
            SetId(md, doc);
        }

        /// <summary>
        /// In each of the five measure lists, the first reference whose Id equals the old id gets
        /// the new one. For a measure whose id did not change, this writes the same value back.
        /// </summary>
        private static void SetId((MeasureDoc md, string oldMeasureId, List<(DateTime, double?[])> values) md, Document doc)
        {
            if (doc != null)
            {
                var m = doc.SingleMeasures.FirstOrDefault(m => m.Id == md.oldMeasureId);
                if (m != null)
                {
                    m.Id = md.md.Id;
                }
                m = doc.ReportMeasures.FirstOrDefault(m => m.Id == md.oldMeasureId);
                if (m != null)
                {
                    m.Id = md.md.Id;
                }
                m = doc.octaveMeasures.FirstOrDefault(m => m.Id == md.oldMeasureId);
                if (m != null)
                {
                    m.Id = md.md.Id;
                }
                m = doc.thirdOctaveMeasures.FirstOrDefault(m => m.Id == md.oldMeasureId);
                if (m != null)
                {
                    m.Id = md.md.Id;
                }
                m = doc.FFTMeasures.FirstOrDefault(m => m.Id == md.oldMeasureId);
                if (m != null)
                {
                    m.Id = md.md.Id;
                }
            }
        }

        /// <summary>
        /// A null project throws, which is logged and rethrown. The save here commits everything
        /// queued in the import session so far.
        /// </summary>
        protected static string InsertNewDocument(IDocumentSession session, Document doc, string idProject)
        {
            BaseLogged.log.Debug("Begin");
            try
            {
                Project p = session.Load<Project>(idProject);
                {
                    var id = Guid.NewGuid().ToString();
                    doc.metadata.id = id;
                    p.Documents.Add(doc);
                    session.SaveChanges();
                    BaseLogged.log.Debug("End");
                    return id;
                }
             }
            catch (Exception e)
            {
                BaseLogged.log.Error(e);
                throw;
            }
        }

        /// <summary>
        /// The id prefix and name come from GetMeasureId with the label, or with the measure id
        /// when there is no label. Label LAeq, period 125 and document Mis1 give the id Mis1/LAeq
        /// 125/ and the name LAeq 125, then LAeq 125 1 for a second such measure. Store takes the
        /// id from the Id property, and the reference keeps this prefix until SetId replaces it.
        /// </summary>
        private static (MeasureDoc md, string oldMeasureId, List<(DateTime, double?[])> values) InsertNewMeasure(IDocumentSession session, List<MeasureRef> singleMeasures, SingleMeasureConfig smc, List<(DateTime, double?)> smValues, string nameDoc, Dl5 dl5)
        {
            var nm = GetMeasureId(smc.label ?? smc.measureId, smc.pond, smc.period, nameDoc);

            MeasureDoc sm = new MeasureDoc
            {
                CloudSessionId = dl5.id ?? string.Empty,
                Id = nm.nameDoc,
                attribute = smc.attribute,
                parameter = smc.label ?? String.Empty,
                unitOfMeasure = UnitàDiMisura.dB.ToString(),
                measureId = smc.measureId,
                period = smc.period,
                ponderation = smc.pond,
                name = nm.freqName + nm.ponderation,
                integration = smc.integration,
                classe = smc.classe,
                type = smc.type,
                format = smc.format,
                size = smc.size,
                CloudWorkspace = dl5.WorkspaceId ?? string.Empty,
                CloudLabel = smc.label ?? smc.measureId,
                MeasurementType = smc.MeasurementType,
                MeasurementStep = smc.MeasurementStep,
            };
            session.Store(sm);

            singleMeasures.Add(new MeasureRef(sm.Id));

            // The entity's id is returned twice: the entity itself picks up the id once the server
            // completes it, while the string copy keeps the prefix for SetId.
            return (sm, sm.Id, smValues.Select(v => (v.Item1, new double?[] { v.Item2 })).ToList());


        }

        private static void AddTimeSerie(IDocumentSession session, List<(DateTime, double?[])> smValues, string id, string name)
        {
            // Number of parts is the first row's width divided by 32, rounded up, e.g. 40 values
            // give 2 parts; every row is assumed to be as wide as the first, and an empty list
            // writes nothing.
            if (smValues.Count == 0)
            {
                return;
            }
            var max = (int)Math.Ceiling(smValues[0].Item2.Length / (double)MAX_VALUES);
            // Gaps are filled with the smallest non-null value of the first column, or 0 when
            // there is none. First-column values null, 40 and 35 give 35, which then replaces
            // every null or NaN value of every column.
            var minValue = smValues.Select(v => v.Item2).Where(arr => arr.Length > 0).Select(arr => arr[0]).Min().GetValueOrDefault();
            
            for (int i = 0; i < max; i++)
            {
                var ts = session.TimeSeriesFor(id, $"{name}[{i}]");
                foreach ((DateTime Item1, double?[] Item2) in smValues)
                {
                    // Part i takes columns i*32 to i*32+31 of every row; a row narrower than that
                    // gives fewer values or none.
                    var valueList = Item2.Skip(i * MAX_VALUES).Take(MAX_VALUES);

                    ts.Append(Item1, valueList.Select(v => !v.HasValue ? minValue : double.IsNaN(v.Value) ? minValue : v.Value));
                }
            }
        }

        /// <summary>
        /// Returns a null entity with an empty id when no row carries the measure, so callers skip
        /// it. Band labels are parsed in the current culture after '.' is replaced by its decimal
        /// separator, and a trailing k multiplies by 1000: 31.5 gives 31.5 and 1.6k gives 1600. The
        /// id comes from GetOctaveId, and the reference keeps it together with the cloud measure
        /// id.
        /// </summary>
        private static (MeasureDoc md, string oldMeasureId, List<(DateTime, double?[])> values) InsertNewOctave(IDocumentSession session, List<MeasureRef> refList, OctaveMeasureConfig omc, string name, List<(DateTime, List<double?>)> octaveValues, string docName, Dl5 dl5, bool third = false)
        {
            (MeasureDoc, string, List<(DateTime, double?[])>) ret = (null, string.Empty, null);
            if (octaveValues?.Count > 0)
            {
                OctaveMeasureDoc om = new OctaveMeasureDoc()
                {
                    CloudMeasureId = omc.CloudMeasureId,
                    CloudSessionId = dl5.id ?? string.Empty,
                    CloudWorkspace = dl5.WorkspaceId ?? string.Empty,

                    UseTimestampsAsSpan = omc.useTimestempAsSpan,
                    measureId = omc.measureId,
                    shift = omc.shift,
                    spectreAverageType = omc.spectreAverageType,
                    spectreAverageWeight = omc.spectreAverageWeight,
                    spectreType = omc.spectreType,
                    additionalValueMeasureId = omc.additionalValueMeasureId,
                    auxiliaryPond = omc.auxiliaryPond,
                    unitOfMeasure = UnitàDiMisura.dB.ToString(),
                    bands = omc.bands.Select(s => { var s1 = s.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator); var multiplier = 1; if (s.EndsWith("k")) { s1 = s1.Replace("k", ""); multiplier = 1000; } return double.Parse(s1) * multiplier; }).ToList(),
                    period = omc.period,
                    Third = third,
                    classe = omc.classe,
                    size = omc.size,
                    type = omc.type,
                    integration = omc.integration,
                    band_number = omc.band_number,
                    band_start = omc.band_start,
                    band_step = omc.band_step,
                    CloudLabel = omc.label ?? name ?? omc.measureId,
                    MeasurementType = omc.MeasurementType,
                    MeasurementStep = omc.MeasurementStep, 
                };
                var nm = GetOctaveId(om, docName);
                ret.Item1 = om;
                ret.Item2 = nm.Item3;
                session.Store(om, nm.Item3);
                ret.Item3 = octaveValues.Select(v => (v.Item1, v.Item2.ToArray())).ToList();

                refList.Add(new MeasureRef() { Id = nm.Item3, CloudMeasureId = omc.CloudMeasureId });
            }

            return ret;
        }

        /// <summary>
        /// Keeps finite values up to 200 and writes 0 for any other value. NaN fails the comparison
        /// and also becomes 0, so 50, 250 and infinity give 50, 0, 0.
        /// </summary>
        private static List<double> GetAcceptableValues(List<double> values)
        {
            List<double> modifiedValues = new List<double>();
            foreach (var v in values)
            {
                if (!double.IsInfinity(v) && v <= 200d)
                {
                    modifiedValues.Add(v);
                }
                else
                {
                    modifiedValues.Add(0);
                }
            }
            return modifiedValues;
        }

        /// <summary>
        /// For each document, new measures not yet in the database are stored and saved, which
        /// completes ids that end in a slash; the id from before the save is kept as oldMsId. Their
        /// rows are then written as split series. In the document lists, the views and the measure
        /// details, the first reference to the old id is switched to the new one; views and details
        /// match by prefix. NuoveMisure is cleared so that a later save does not store them again.
        /// Measures already stored are skipped, and their rows are not written.
        /// </summary>
        private static void AddNuoveMisure(IDocumentSession session, Project project)
        {
            foreach (var doc in project.Documents)
            {
                List<(string oldMsId, MeasureDoc misura, TimeHistory values)> nuoveMisureAdded = new();
                foreach (var (misura, values) in doc.NuoveMisure)
                {
                    var msdb = session.Load<MeasureDoc>(misura.Id);
                    if (msdb == null)
                    {
                        session.Store(misura);
                        nuoveMisureAdded.Add((misura.Id, misura, values));
                    }
                }
                SaveChanges(session);
                foreach (var misuraRef in nuoveMisureAdded)
                {
                    {
                        AddTimeSerie(session, misuraRef.values.SelectAllValues(), misuraRef.misura.Id, misuraRef.misura.parameter ?? misuraRef.misura.measureId);
                        var sm = doc.SingleMeasures.FirstOrDefault(m => m.Id == misuraRef.oldMsId);
                        if (sm != null)
                        {
                            sm.Id = misuraRef.misura.Id;
                        }
                        var rm = doc.ReportMeasures.FirstOrDefault(m => m.Id == misuraRef.oldMsId);
                        if (rm != null)
                        {
                            rm.Id = misuraRef.misura.Id;
                        }
                        var tomref = doc.thirdOctaveMeasures.FirstOrDefault(m => m.Id == misuraRef.oldMsId);
                        if (tomref != null)
                        {
                            tomref.Id = misuraRef.misura.Id;
                        }
                        var omref = doc.octaveMeasures.FirstOrDefault(m => m.Id == misuraRef.oldMsId);
                        if (omref != null)
                        {
                            omref.Id = misuraRef.misura.Id;
                        }
                        var mpp = doc.MisurePerPeriodo.FirstOrDefault(m => m.Id == misuraRef.oldMsId);
                        if (mpp != null)
                        {
                            mpp.Id = misuraRef.misura.Id;
                        }
                        foreach (var vista in project.Viste)
                        {
                            var ma = vista.MisureAssociate.FirstOrDefault(ma => ma.Id.StartsWith(misuraRef.oldMsId));
                            if (ma != null)
                            {
                                ma.Id = misuraRef.misura.Id;
                            }
                        }
                        var dm = doc.DettaglioMisure.FirstOrDefault(d => d.Id.StartsWith(misuraRef.oldMsId));
                        if (dm != null)
                        {
                            dm.Id = misuraRef.misura.Id;
                        }
                    }
                }
                doc.NuoveMisure.Clear();
            }
        }

        /// <summary>
        /// Spectra not yet stored go through InsertNuovoSpettro. For stored ones, the new rows are
        /// appended to their split series named after the measure id. The list is cleared
        /// afterwards.
        /// </summary>
        private static void SetNuoviSpettri(IDocumentSession session, Project project)
        {
            foreach (var doc in project.Documents)
            {
                foreach (var ns in doc.NuoviSpettri)
                {
                    var msdb = session.Load<OctaveMeasureDoc>(ns.Item1.Id);
                    if (msdb == null)
                    {
                        InsertNuovoSpettro(session, doc, project, ns);
                    }
                    else
                    {
                        AddTimeSerie(session, ns.Item2.SelectAllValues(), ns.Item1.Id, ns.Item1.measureId);
                    }
                }
                doc.NuoviSpettri.Clear();
            }
        }

        /// <summary>
        /// Replaces the series named after the measure id, with no part suffix, by deleting it and
        /// appending every row, then saves at once.
        /// </summary>
        private static void SetSpettroTimeSerie(IDocumentSession session, (OctaveMeasureDoc om, TimeHistory values) ns)
        {
            var to = session.TimeSeriesFor(ns.om.Id, ns.om.measureId);
            to.Delete();
            for (int i = 0; i < ns.values.Count; i++)
            {
                to.Append(ns.values.Timestamps[i], ns.values.Values[i]);
            }
            session.SaveChanges();
        }

        /// <summary>
        /// Only a spectrum the document references is stored, looked up in the third-octave list
        /// first and then in the octave list; saving at once completes its id before the rows are
        /// written. The reference, the views and the building element that point to the old id are
        /// then switched to the new one. The pair is recorded in MeasureIdRef, whose Add throws
        /// when the old id is already recorded.
        /// </summary>
        private static void InsertNuovoSpettro(IDocumentSession session, Document doc, Project project, (OctaveMeasureDoc om, TimeHistory values) ns)
        {
            var mr = doc.thirdOctaveMeasures.FirstOrDefault(o => o.Id == ns.om.Id);
            if (mr == null)
            {
                mr = doc.octaveMeasures.FirstOrDefault(o => o.Id == ns.om.Id);
            }

            if (mr != null)
            {
                session.Store(ns.om);
                session.SaveChanges();

                List<(DateTime, double?[])> data = new List<(DateTime, double?[])>();

                for (int i = 0; i < ns.values.Count; i++)
                {
                    data.Add((ns.values.Timestamps[i], ns.values.Values[i].Cast<double?>().ToArray()));
                }

                AddTimeSerie(session, data, ns.om.Id, ns.om.measureId);

                var oldId = mr.Id;
                mr.Id = ns.om.Id;

                doc.MeasureIdRef.Add(oldId, mr.Id);

                foreach (var vista in project.Viste)
                {
                    var maref = vista.MisureAssociate.FirstOrDefault(maref => maref.Id == oldId);
                    if (maref != null)
                    {
                        maref.Id = mr.Id;
                    }
                }
                var building = project.Building;
                // GetElementById is asked with the old measure id, and only a MisurePosizione
                // element has its matching reference switched.
                var el = building.GetElementById(oldId) as MisurePosizione;
                var misbldRef = el?.MisureRef.FirstOrDefault(mr => mr.Id == oldId);
                if (misbldRef != null)
                {
                    misbldRef.Id = mr.Id;
                }
            }
        }

        /// <summary>
        /// Repetitions are stored as their own series, reusing the reference's id when one exists,
        /// and the reference is created on the first save. Ripetizioni is set to null whenever
        /// Impulsi exists, so the raw rows are not saved inside the project.
        /// </summary>
        private static void SetImpulsi(IDocumentSession session, Document d)
        {
            if (d.Impulsi?.Ripetizioni?.Count > 0)
            {
                string id = InsertNewRipetizioniImpulsi(session, d.Impulsi.Ripetizioni, d.Impulsi.RipetizioniRef?.Id) ?? string.Empty;
                if (d.Impulsi.RipetizioniRef == null)
                {
                    d.Impulsi.RipetizioniRef = new MeasureRef() { Id = id, Name = TimeSerie.NAME_SERIE_IMPULSE };
                }
            }

            if (d.Impulsi != null)
            {
                d.Impulsi.Ripetizioni = null;
            }
        }

        /// <summary>
        /// Without an id, a new GUID and a MeasureDoc named Impulsi are stored. The series is then
        /// deleted and rewritten, so each save replaces the repetitions rather than adding to them.
        /// A null or non-session object returns the id as given.
        /// </summary>
        private static string InsertNewRipetizioniImpulsi(Object sessionObj, TimeHistory ripetizioni, string id)
        {
            try
            {
                if (sessionObj != null)
                {
                    if (sessionObj is IDocumentSession session)
                    {
                        if (string.IsNullOrEmpty(id))
                        {
                            id = Guid.NewGuid().ToString();
                            MeasureDoc md = new MeasureDoc()
                            {
                                name = TimeSerie.NAME_SERIE_IMPULSE
                            };
                            session.Store(md, id);
                        }
                        var serie = session.TimeSeriesFor(id, NAME_SERIE_IMPULSE);
                        serie.Delete();
                        for (int i = 0; i < ripetizioni.Count; i++)
                        {
                            serie.Append(ripetizioni.Timestamps[i], ripetizioni.Values[i]);
                        }
                    }
                }
                return id;

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// First removes table attachments that no report still names, then deletes and stores
        /// again the tables of each report source; each step uses its own session.
        /// </summary>
        private static void SetReportTables(string projectId, List<Report> reports)
        {
            RemoveDeletedTables(projectId);
            foreach (Report r in reports)
            {
                foreach (ReportSorgente s in r.ReportSorgenti)
                {
                    DeleteTables(projectId, s);
                    StoreTables(projectId, s);
                }
            }
        }

        /// <summary>
        /// Attachment names containing _T_ count as tables. One is kept when any report source has
        /// a table, an LAeqTR Excel file, or a PeriodiMaggiorRumore or Lden table with that name;
        /// otherwise it is deleted. The search stops at the first match.
        /// </summary>
        private static void RemoveDeletedTables(string projectId)
        {
            using (var session = Store.OpenSession(Options))
            {
                var project = session.Load<Project>(projectId);
                var names = session.Advanced.Attachments.GetNames(project).Where(an => an.Name.Contains("_T_")).Select(an => an.Name);
                foreach (var name in names)
                {
                    IReportComponent ret = null;
                    foreach (var r in project.Reports)
                    {
                        foreach (var s in r.ReportSorgenti)
                        {
                            ret = s.Tabelle.FirstOrDefault(g => g.Name == name);
                            if (ret != null)
                            {
                                break;
                            }
                            ret = s.LAeqTR.FirstOrDefault(l => (l.Internal?.ExcelEventiName == name) || (l.Internal?.ExcelLaeqTrName == name));
                            if (ret != null)
                            {
                                break;
                            }
                            ret = s.PeriodiMaggiorRumore.FirstOrDefault(p => p.AttachId == name);
                            if (ret != null)
                            {
                                break;
                            }
                            ret = s.Lden.FirstOrDefault(p => p.AttachId == name);
                            if (ret != null)
                            {
                                break;
                            }
                        }
                        if (ret != null)
                        {
                            break;
                        }
                    }
                    if (ret == null)
                    {
                        session.Advanced.Attachments.Delete(project, name);
                    }
                }
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Tables with content are stored under their names. An LAeqTR entry stores both of its
        /// files, but only when its events file is not empty.
        /// </summary>
        private static void StoreTables(string projectId, ReportSorgente s)
        {
            foreach (var g in s.Tabelle)
            {
                if ((g.ObjExcel != null) && (g.ObjExcel.Length > 0))
                {
                    SaveFile(projectId, g.Name, g.ObjExcel);
                }
            }
            foreach (var l in s.LAeqTR)
            {
                if (l.Internal?.ExcelEventi?.Length > 0)
                {
                    SaveFile(projectId, l.Internal.ExcelLaeqTrName, l.Internal.ExcelLaeqTr);
                    SaveFile(projectId, l.Internal.ExcelEventiName, l.Internal.ExcelEventi);
                }
            }
            foreach (var p in s.PeriodiMaggiorRumore)
            {
                SaveTabella(projectId, p);
            }
            foreach (var p in s.Lden)
            {
                SaveTabella(projectId, p);
            }
        }

        /// <summary>
        /// Empty tables are skipped; the attachment gets the MIME type SaveFile defaults to.
        /// </summary>
        private static void SaveTabella(string projectId, ReportExcelTable p)
        {
            if ((p.Tabella != null) && (p.Tabella.Length > 0))
            {
                SaveFile(projectId, p.AttachId, p.Tabella);
            }
        }

        /// <summary>
        /// Only tables with content are deleted, so the store that follows replaces them; a failure
        /// of any single deletion is ignored.
        /// </summary>
        private static void DeleteTables(string projectId, ReportSorgente s)
        {
            using (var session = Store.OpenSession(Options))
            {
                foreach (var g in s.Tabelle)
                {
                    if ((g.ObjExcel != null) && (g.ObjExcel.Length > 0))
                    {
                        try
                        {
                            session.Advanced.Attachments.Delete(projectId, g.Name);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Each call opens its own session and saves at once, so the attachment is written
        /// regardless of any session the caller holds. A null MIME type means the spreadsheet type.
        /// </summary>
        private static void SaveFile(string projectId, string name, byte[] obj, string mimeType = null)
        {
            if (mimeType == null)
            {
                mimeType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
            }
            using (var ms = new MemoryStream(obj))
            {
                using (var session = Store.OpenSession(Options))
                {
                    ms.Seek(0, SeekOrigin.Begin);
                    session.Advanced.Attachments.Store(projectId, name, ms, mimeType);
                    session.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Same pattern as SetReportTables, for chart screenshots, whose attachment names contain
        /// _G_.
        /// </summary>
        private static void SetScreenShots(string projectId, List<Report> reports)
        {
            RemoveDeletedScreenshots(projectId);
            foreach (Report r in reports)
            {
                foreach (ReportSorgente s in r.ReportSorgenti)
                {
                    DeleteGrafici(projectId, s);
                    StoreGrafici(projectId, s);
                }
            }
        }

        /// <summary>
        /// An attachment whose name contains _G_ is deleted unless a chart of some report source
        /// has that name.
        /// </summary>
        private static void RemoveDeletedScreenshots(string projectId)
        {
            using (var session = Store.OpenSession(Options))
            {
                var project = session.Load<Project>(projectId);
                var names = session.Advanced.Attachments.GetNames(project).Where(an => an.Name.Contains("_G_")).Select(an => an.Name);
                foreach (var name in names)
                {
                    ReportGrafico? ret = null;
                    foreach (var r in project.Reports)
                    {
                        foreach (var s in r.ReportSorgenti)
                        {
                            ret = s.Grafici.FirstOrDefault(g => g.Name == name);
                            if (ret != null)
                            {
                                break;
                            }
                        }
                        if (ret != null)
                        {
                            break;
                        }
                    }
                    if (ret == null)
                    {
                        session.Advanced.Attachments.Delete(project, name);
                    }
                }
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Each chart with a screenshot is stored as a bitmap under the chart's name, with no index
        /// suffix.
        /// </summary>
        private static void StoreGrafici(string projectId, ReportSorgente s)
        {
            foreach (ReportGrafico g in s.Grafici)
            {
                Bitmap bmp = g.ScreenShot;
                if (bmp != null)
                {
                    SaveBitmap(projectId, g.Name, -1, bmp);
                }
            }
        }

        /// <summary>
        /// Only charts with a screenshot lose their attachment, so that StoreGrafici can store it
        /// again; failures are ignored.
        /// </summary>
        private static void DeleteGrafici(string projectId, ReportSorgente s)
        {
            using (var session = Store.OpenSession(Options))
            {
                foreach (ReportGrafico g in s.Grafici)
                {
                    if (g.ScreenShot != null)
                    {
                        try
                        {
                            session.Advanced.Attachments.Delete(projectId, g.Name);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Encodes the image as BMP and names it id, or id_i when i is not -1: PlainMapFloor and 2
        /// give PlainMapFloor_2. Storing is skipped when an attachment named id, without the
        /// suffix, already exists, and the name is returned either way.
        /// </summary>
        private static string SaveBitmap(string projectId, string id, int i, Bitmap bmp)
        {
            string ret = string.Empty;
            using (MemoryStream ms = new MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                ms.Seek(0, SeekOrigin.Begin);
                ret = id + (i != -1 ? $"_{i}" : "");
                using (var session = Store.OpenSession(Options))
                {
                    var existing = session.Advanced.Attachments.Get(projectId, id);
                    // The attachment result is only tested for existence, so it is disposed right
                    // away.
                    existing?.Dispose();
                    if (existing == null)
                    {
                        session.Advanced.Attachments.Store(projectId, ret, ms, "image/bmp");
                        session.SaveChanges();
                    }
                }
            }
            return ret;
        }

        #region Export/Import misure

        /// <summary>
        /// Dumps one measure through the server's export endpoint into Downloads as
        /// projectName_measureName.ravendbdump.
        /// </summary>
        private static string ExportMisura(MeasureRef m, string projectName, string collection)
        {
            return ExportEntity(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Downloads", projectName + "_" + m.Name), m.Id, collection, "TimeSeries");
        }
        /// <summary>
        /// The file name is made of the type prefix, the id with slashes turned into #, the project
        /// name and the measure name: id Mis1/LAeq 125/x in project Site gives MD_Mis1#LAeq
        /// 125#x_Site_LAeq.json when the measure is named LAeq.
        /// </summary>
        private static void ExportMisura2<T>(MeasureRef m, string tipo, string projectName, string rootFolder, bool octave = false)
        {
            ExportEntity2<T>(Path.Combine(rootFolder, $"{tipo}_{m.Id.Replace('/', '#')}_{projectName}_{m.Name}.json"), m.Id, octave);
        }

        /// <summary>
        /// Runs curl.exe to post DownloadOptions to the database's smuggler export endpoint and
        /// write the dump to path.ravendbdump. The transform script throws skip for every document
        /// whose id differs from the given one, so the dump holds that document and its data of the
        /// listed types; JsonConvert.ToString quotes and escapes the id as a script literal. The
        /// text curl writes to standard error is read to its end, which waits for curl to close
        /// that stream, and returned.
        /// </summary>
        private static string ExportEntity(string path, string id, string collection, string operationType)
        {
            var downloadOptions = new Dictionary<string, object>
            {
                [collection] = new[] { "Projects" },
                ["IncludeExpired"] = true,
                ["IncludeArtificial"] = true,
                ["TransformScript"] = $"var id = this['@metadata']['@id'];\r\nif (id !== {JsonConvert.ToString(id)})\r\n    throw 'skip';",
                ["RemoveAnalyzers"] = false,
                ["OperateOnTypes"] = $"DatabaseRecord,Documents,Conflicts,Indexes,{operationType}",
                ["MaxStepsForTransformScript"] = 10000
            };
            string ret = "";
            using (Process extract = new Process())
            {
                var startInfo = new ProcessStartInfo("curl.exe")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                };
                startInfo.ArgumentList.Add("-o");
                startInfo.ArgumentList.Add($"{path}.ravendbdump");
                startInfo.ArgumentList.Add("--data");
                startInfo.ArgumentList.Add("DownloadOptions=" + JsonConvert.SerializeObject(downloadOptions));
                startInfo.ArgumentList.Add($"{DocumentStoreHolder.Url}databases/{DocumentStoreHolder.DbName}/smuggler/export");
                extract.StartInfo = startInfo;
                extract.Start();
                ret = extract.StandardError.ReadToEnd();
            }
            return ret;
        }
        /// <summary>
        /// A Project gets its attachments written next to the JSON, and any other entity gets its
        /// series written as .ts.json files. In both cases the entity's JSON itself is written at
        /// path.
        /// </summary>
        private static void ExportEntity2<T>(string path, string id, bool octave)
        {
            using (var session = Store.OpenSession(Options))
            {
                T entity = session.Load<T>(id);
                Project p = entity as Project;
                if (p != null)
                {
                    ExportAttachments(path, id, p, session);
                }
                else
                {
                    ExportTimeSeries(path, id, session, entity, octave);
                }
                File.WriteAllText(path, JsonConvert.SerializeObject(entity));
            }

        }

        /// <summary>
        /// Writes one file per stored series name, named file_series.ts.json, e.g.
        /// MD_x_LAeq[0].ts.json. The TimeHistory is read with period 0 from the collection chosen
        /// by the octave flag.
        /// </summary>
        private static void ExportTimeSeries<T>(string path, string id, IDocumentSession session, T entity, bool octave)
        {
            var ts = session.Advanced.GetTimeSeriesFor(entity);
            foreach (string s in ts)
            {
                TimeHistory th = (TimeSerie.GetTimeHistoryByDocId4(id, s, 0, octave));
                var dir = Path.GetDirectoryName(path);
                var file = Path.GetFileNameWithoutExtension(path);
                File.WriteAllText(Path.Combine(dir, file + "_" + s + ".ts.json"), JsonConvert.SerializeObject(th));
            }
        }

        /// <summary>
        /// Each attachment becomes a file named after its escaped name, with an extension chosen
        /// from its MIME type; ImportAttachment reverses both mappings.
        /// </summary>
        private static void ExportAttachments(string path, string id, Project p, IDocumentSession session)
        {
            var attachments = session.Advanced.Attachments.GetNames(p);
            foreach (var a in attachments)
            {
                using (var attach = session.Advanced.Attachments.Get(p, a.Name))
                {
                    byte[] _buffer = new byte[a.Size];

                    var dir = Path.GetDirectoryName(path);
                    var file = Path.GetFileNameWithoutExtension(path);
                    var ext = Facility.GetExtensionByMime(a.ContentType);
                    var fname = Facility.EscapeFileName(a.Name);
                    var fullname = Path.Combine(dir, fname + "." + ext);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        attach.Stream.GetMemoryStream(ms);
                        _buffer = ms.ToArray();
                        File.WriteAllBytes(fullname, _buffer);
                    }
                }
            }
        }

        /// <summary>
        /// Uploads a dump with curl as a multipart form to the smuggler import endpoint and returns
        /// curl's standard error text.
        /// </summary>
        private static string ImportEntity(string path)
        {
            var importOptions = "{\"IncludeExpired\":true,\"IncludeArtificial\":false,\"RemoveAnalyzers\":false,\"OperateOnTypes\":\"DatabaseRecord,Documents,Conflicts,Indexes,RevisionDocuments,Identities,CompareExchange,CounterGroups,Attachments,TimeSeries,Subscriptions,Tombstones,CompareExchangeTombstones\",\"OperateOnDatabaseRecordTypes\":\"None\"}";
            string ret = "";
            using (Process extract = new Process())
            {
                var startInfo = new ProcessStartInfo("curl.exe")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                };
                startInfo.ArgumentList.Add("-F");
                startInfo.ArgumentList.Add("importOptions=" + importOptions);
                startInfo.ArgumentList.Add("-F");
                startInfo.ArgumentList.Add($"file=@{path}");
                startInfo.ArgumentList.Add($"{DocumentStoreHolder.Url}databases/{DocumentStoreHolder.DbName}/smuggler/import");
                extract.StartInfo = startInfo;
                extract.Start();
                ret = extract.StandardError.ReadToEnd();
            }
            return ret;
        }

        /// <summary>
        /// Deserializes an exported entity and stores it under a new id. A project has its old
        /// measure ids replaced in the raw text by the ids of the entities already imported, then
        /// gets the id Name/. An octave measure gets a fresh id from GetOctaveId, using the text
        /// before the first slash as document name. A plain measure's id is parsed as
        /// docname/parameter period.../ and rebuilt through GetMeasureId, so Mis1/LAeq 125/x
        /// becomes a new Mis1/LAeq 125/ prefix. Errors are logged, and the deserialized value,
        /// possibly null, is returned.
        /// </summary>
        private static T ImportEntity2<T>(string path, Dictionary<string, object> nuoviId, Dictionary<string, (object, string)> tsFiles, IDocumentSession session)
        {
            BaseLogged.log.Debug("Begin");
            T ret;
            ret = default(T);
            try
            {
                var content = File.ReadAllText(path);
                ret = JsonConvert.DeserializeObject<T>(content);
                (string freqName, string numeroSerie, string newId) x = (string.Empty, string.Empty, string.Empty);
                Project p = ret as Project;
                if (p != null)
                {
                    foreach (string id in nuoviId.Keys)
                    {
                        MeasureDoc m = nuoviId[id] as MeasureDoc;
                        if (m != null)
                        {
                            // Plain text replacement: every occurrence of the old id anywhere in
                            // the JSON text takes the new id.
                            content = content.Replace(id, m.Id);
                        }
                    }
                    ret = JsonConvert.DeserializeObject<T>(content);
                    x.newId = GetProjectId(p);
                }
                if (ret != null)
                {
                    // OctaveMeasureDoc is tested first because an OctaveMeasureDoc is also a
                    // MeasureDoc.
                    var om = ret as OctaveMeasureDoc;
                    if (om != null)
                    {
                        if (!string.IsNullOrEmpty(om.Id))
                        {
                            var oldId = om.Id;
                            int index = om.Id.IndexOf('/');
                            var pname = index >= 0 ? om.Id.Substring(0, index) : string.Empty;
                            x = GetOctaveId(om, pname);

                            nuoviId.Add(oldId, ret);
                        }
                    }
                    else
                    {
                        var m = ret as MeasureDoc;
                        if (m != null)
                        {
                            var match = Regex.Match(m.Id, @"(?<docname>.*)/(?<parameter>.*)\s(?<period>\d+)\s?\d?/.*");
                            if (match?.Success == true)
                            {
                                x.newId = TimeSerie.GetMeasureId(match.Groups["parameter"].Value, m.ponderation, int.Parse(match.Groups["period"].Value), match.Groups["docname"].Value).nameDoc;

                                nuoviId.Add(m.Id, ret);
                            }
                        }

                    }
                    // Entities that got no new id, such as a measure whose id does not match the
                    // pattern, are not stored. For a stored entity, every file_*.ts.json next to
                    // it is queued with the entity and the path without extension.
                    if (!string.IsNullOrEmpty(x.newId))
                    {
                        session.Store(ret, x.newId);
                        string dir = Path.GetDirectoryName(path);
                        string file = Path.GetFileNameWithoutExtension(path);
                        string pathName = Path.Combine(dir, file);
                        if (pathName.EndsWith(@"\"))
                        {
                            pathName = pathName.Substring(0, pathName.Length - 1);
                        }
                        foreach (var tsFile in Directory.EnumerateFiles(dir, file + "_*.ts.json"))
                        {
                            tsFiles.Add(tsFile, (ret, pathName));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error(ex);
            }
            BaseLogged.log.Debug("End");
            return ret;
        }

        private static void ImportTimeSerie(object entity, string tsFile, string pathName, IDocumentSession session)
        {
            TimeHistory th = JsonConvert.DeserializeObject<TimeHistory>(File.ReadAllText(tsFile));
            if (th != null)
            {
                Trace.WriteLine($"Importing time series {tsFile} for {entity}");
                // The series name is the text between pathName plus its underscore and the
                // .ts.json ending: for pathName folder/MD_x and file folder/MD_x_LAeq[0].ts.json
                // it is LAeq[0].
                int start = pathName.Length + 1;
                int stop = tsFile.Length - ".ts.json".Length;

                // Every part file holds the whole rows, because the export reads all parts
                // joined, so only the file of part 0 is imported: "t1[0]" is read as "t1" and
                // split again into t1[0], t1[1], ...
                var id = tsFile.Substring(start, stop - start);
                var idMatch = Regex.Match(id, @"^(.*)\[(\d+)\]$");
                if (idMatch.Success)
                {
                    if (int.Parse(idMatch.Groups[2].Value) > 0)
                    {
                        return;
                    }
                    id = idMatch.Groups[1].Value;
                }

                var lenValues = th.Timestamps.Length;
                var lenSpectralValues = th.Values2[0].Length;
                // The part count is the first row's width divided by 32, rounded up: 40 values
                // give 2 parts, 32 give 1.
                var parts = (lenSpectralValues / MAX_VALUES) + (lenSpectralValues % MAX_VALUES != 0 ? 1 : 0);
                var series = new List<Raven.Client.Documents.Session.ISessionDocumentTimeSeries>();
                for (int i = 0; i < parts; i++)
                {
                    series.Add(session.TimeSeriesFor(entity, $"{id}[{i}]"));
                }

                for (int l = 0; l < lenValues; l++)
                {
                    for(int ll=0; ll < parts; ll++)
                    {
                        var partialValues = th.Values2[l].Skip(MAX_VALUES * ll).Take(MAX_VALUES);
                        // Each row is split the same way AddTimeSerie splits it and appended to
                        // the entity tracked in this session.
                        series[ll].Append(th.Timestamps[l], partialValues);
                    }
                }
            }

        }

        /// <summary>
        /// The attachment name comes from the unescaped file name without extension, and the MIME
        /// type from the extension; each file is saved at once.
        /// </summary>
        private static void ImportAttachment(Project p, string attachFile, IDocumentSession session)
        {
            if (File.Exists(attachFile))
            {
                using (var ms = new MemoryStream(File.ReadAllBytes(attachFile)))
                {
                    ms.Seek(0, SeekOrigin.Begin);
                    var name = Facility.UnescapeFileName(Path.GetFileNameWithoutExtension(attachFile));
                    var mime = Facility.GetMimeByExtension(Path.GetExtension(attachFile));
                    session.Advanced.Attachments.Store(p, name, ms, mime);
                    session.SaveChanges();
                }
            }
        }

        #endregion Export/Import misure
        #region Time series

        /// <summary>
        /// Counts the entries of a series in the measure collection and, when that gives 0, in the
        /// octave collection. A result of 0 also covers a missing document or series, which
        /// GetTimeSerie treats as nothing to read.
        /// </summary>
        private static long GetTimeSerieLength(string docId, string nameSerie, IDocumentSession session)
        {
            long ret = session.Advanced.RawQuery<TimeSeriesRawResult>($@"
							from MeasureDocs where  id()==$docId
							select timeseries(
								from $nameSerie
								select count())")
				.AddParameter("docId", docId)
				.AddParameter("nameSerie", nameSerie)
				.FirstOrDefault()?.Count ?? 0;
            
            if (ret == 0) {

                ret = session.Advanced.RawQuery<TimeSeriesRawResult>($@"
								from OctaveMeasureDocs where  id()==$docId
								select timeseries(
									from $nameSerie
									select count())")
					.AddParameter("docId", docId)
					.AddParameter("nameSerie", nameSerie)
					.FirstOrDefault()?.Count ?? 0;
            }

            
            return ret;
        }

        #endregion


        #region CreateProjectName

        /// <summary>
        /// Returns the name unchanged when no project matches. Otherwise it appends one more than
        /// the highest number found: with Site and Site 2 present the result is Site 3, and with
        /// only Site it is Site 1.
        /// </summary>
        private static string GetFreeProjectName(string name, IDocumentSession session)
        {
            string ret = name;
            // The name is escaped and the pattern is anchored, so only the name itself or the
            // name followed by a number matches.
            string pattern = "^" + Regex.Escape(name) + @"\s?(\d*)$";
            Regex re = new Regex(pattern);

            var prjs = session
                .Query<Project>()
                .Where(prj => Regex.IsMatch(prj.Name, pattern))
                .Select(prj => prj.Name);

            if (prjs != null && prjs.Count() > 0)
            {
                int num = 0;
                foreach (string s in prjs)
                {
                    var m = re.Match(s);
                    if (m != null && m.Groups?.Count == 2 && !string.IsNullOrEmpty(m.Groups[1].Value))
                    {
                        int i = Convert.ToInt32(m.Groups[1].Value);
                        if (i > num)
                        {
                            num = i;
                        }
                    }
                }
                ret += $" {num + 1}";
            }




            return ret;
        }

        #region GetPeriodo
        /// <summary>
        /// Tries the octave collection and then the measure collection; 125 ms is returned when
        /// neither gives a gap or when an argument is empty.
        /// </summary>
        private static TimeSpan GetPeriodo(string docId, string nameSerie)
        {
            TimeSpan ret = TimeSpan.FromMilliseconds(125);


            if (!string.IsNullOrEmpty(docId) && !string.IsNullOrEmpty(nameSerie))
            {
                using (var session = Store.OpenSession(Options))
                {
                    ret = GetPeriodo(session, docId, nameSerie, "OctavemeasureDocs");
                    if (ret == TimeSpan.Zero)
                    {
                        ret = GetPeriodo(session, docId, nameSerie, "MeasureDocs");
                    }

                    if (ret == TimeSpan.Zero)
                    {
                        ret = TimeSpan.FromMilliseconds(125);
                    }
                }
            }
            return ret;
        }
        #endregion
        #endregion

        #region Aggregates
        /// <summary>
        /// Entries within the bounds are streamed from the server and kept unless their timestamp
        /// lies in one of the masks; the list is presized with the count of the whole series. A
        /// series with no entries gives an empty array without streaming.
        /// </summary>
        private static Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] GetTimeSerie(string docId, DateTime? timeStart, DateTime? timeEnd, List<IntervalloDateTime> maschere, IDocumentSession session, string name)
        {
            BaseLogged.log.Debug("Begin");

            Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] ret = new Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[0];
            var len = TimeSerie.GetTimeSerieLength(docId, name, session);
            if (len > 0)
            {
                var stream = session.TimeSeriesFor(docId, name).Stream(timeStart, timeEnd);
                var all = new List<Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry>((int)len);

                while (stream.MoveNext())
                {
                    if (!IntervalloDateTime.PointIn(maschere, stream.Current.Timestamp))
                    {
                        var current = stream.Current;
                        all.Add(new Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry { Timestamp = current.Timestamp, Values = current.Values });
                    }
                }
                ret = all.ToArray();
            }
            BaseLogged.log.Debug("End");

            return ret;
        }
        /// <summary>
        /// Joins the parts of a split series row by row. The result has as many entries as the
        /// first part; each entry takes the first part's timestamp and the values of every part
        /// that has that row, in part order. Parts of widths 32 and 8 over 100 rows give 100
        /// entries of 40 values. A pooled buffer sized to the total width of the first rows holds
        /// each row while it is built, so every row of a part is expected to be as wide as that
        /// part's first row. ret is returned unchanged when there is no part or the first part is
        /// empty.
        /// </summary>
        private static Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] MergeTimeSeries(ref Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] ret, List<Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[]> singole)
        {
            if (singole.Count > 0 && singole[0].Length > 0)
            {
                var lenTime = singole[0].Length;
                Array.Resize(ref ret, lenTime);
                int maxValues = singole.Sum(s => s != null && s.Length > 0 ? s[0].Values.Length : 0);
                var tempValues = ArrayPool<double>.Shared.Rent(maxValues);

                for (int i = 0; i < lenTime; i++)
                {
                    int actualValues = 0;
                    foreach (var sin in singole)
                    {
                        if (sin.Length > i)
                        {
                            var values = sin[i].Values;
                            var src = values.AsSpan();
                            var dest = tempValues.AsSpan(actualValues, values.Length);
                            src.CopyTo(dest);
                            actualValues += values.Length;
                        }
                    }
                    ret[i] = new Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry()
                    {
                        Timestamp = singole[0][i].Timestamp,
                        Values = tempValues.AsSpan(0, actualValues).ToArray()
                    };
                }

                // The buffer goes back to the pool only after every row has been copied out with
                // ToArray.
                ArrayPool<double>.Shared.Return(tempValues);

            }
            return ret;
        }
        /// <summary>
        /// Concatenates the chunks collected in _timeSeriesEntries, in the order of their time
        /// keys, into one array sized to their total length; the bag is not emptied here.
        /// </summary>
        private static Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] MergeTimeSeries()
        {
            var ret = new Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[_timeSeriesEntries.Sum(ts => ts.ent.Length)];

            int iCurrentPosition = 0;
            var orderedList = _timeSeriesEntries.OrderBy(tse => tse.Item1).ToList();
            foreach (var tse in orderedList)
            {
                Array.Copy(tse.ent, 0, ret, iCurrentPosition, tse.ent.Length);
                iCurrentPosition += tse.ent.Length;
            }

            return ret;
        }

        #endregion



    }
}
#pragma warning restore SYSLIB0011 // Type or member is obsolete
