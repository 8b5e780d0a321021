/*
 * Stores and reads measurement projects in a RavenDB document store. Sessions are opened from the
 * shared Store with Options inside using blocks, so entities handed back, for example by
 * LoadProject or GetDocMisura, are no longer tracked by any session. A project is exported into
 * one new folder and imported back in a fixed order: measure documents are saved first, then the
 * project, then the time-series files gathered along the way, then attachments. Time-series reads
 * go through GetAllByDocId5, which cuts a window into slices that GetAllByDocId4 reads
 * concurrently; the time-history and band methods build on it. Deleting a project walks its
 * measure references before removing the project itself.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;
using Raven.Client.Http;
using Raven.Client.Documents;
using Raven.Client.Documents.Commands;
using Raven.Client.Documents.Session;
using Raven.Client.Documents.Smuggler;
using Raven.Client.Exceptions;
using Raven.Client.ServerWide;
using Raven.Client.Documents.Operations;
using Raven.Client.Documents.Operations.TimeSeries;
using Raven.Client.Documents.Conventions;
using Raven.Client.Documents.Operations.Attachments;
using Raven.Client.Documents.Session.TimeSeries;
using Raven.Client.ServerWide.Operations;
using Newtonsoft.Json;
using Raven.Client.Documents.Linq;

namespace MiriLia.NsModules.Db {
    using MiriLia.NsUtility;

    public partial class TimeSerie : SessionBase
    {
        #region common data layer
        /// <summary>
        /// Reads the whole file as text and deserializes it with Newtonsoft.Json. A file whose JSON
        /// is the literal null gives a null object, and nothing is stored. The Document that
        /// LoadDl5 returns is discarded here.
        /// </summary>
        public static void LoadFileDl5(string path, string idProject, string name = null)
        {
            Dl5 dl5 = JsonConvert.DeserializeObject<Dl5>(File.ReadAllText(path));
            if (dl5 != null) {
                LoadDl5(idProject, name, dl5);
            }
        }
        public static Document LoadDl5(string idProject, string name, Dl5 dl5)
        {
            return PopulateDb(dl5, idProject, name, true);
        }
        /// <summary>
        /// Materializes the list with ToList inside the using block so the result stays usable
        /// after the session is disposed. It holds whatever GetAllDocuments accepts, so at most 128
        /// documents.
        /// </summary>
        public static IList<Document> load()
        {
            List<Document> adocs = new List<Document>();
            using (IDocumentSession session = Store.OpenSession(Options)) {
                adocs = GetAllDocuments(session).ToList();
            }
            return adocs;
        }
        /// <summary>
        /// Returns null when no project has this id. The session is disposed on return, so edits to
        /// the returned Project are not saved unless it is stored again in another session.
        /// </summary>
        public static Project LoadProject(string idProject)
        {
            Project project = null;
            using (IDocumentSession session = Store.OpenSession(Options))
            {
                project = session.Load<Project>(idProject);
            }
            return project;
        }
        /// <summary>
        /// Null or empty Markers are skipped, since a null Count compares false with zero. Each
        /// marker is upgraded and then stamped Version 1, so a second call changes nothing:
        /// SetIntervalliVersion1 only acts on Version 0.
        /// </summary>
        private static void SetSorgentiVersion(Project p)
        {
            if (p.Markers?.Count > 0)
            {
                foreach(Sorgente s in p.Markers)
                {
                    // Version 0 => Measures
                    SetIntervalliVersion1(s);
                    s.Version = 1;
                }
            }
        }
        /// <summary>
        /// Moves every interval's Start earlier by the period GetPeriodo gives for the source
        /// measure and leaves End as it is. For example, with a one-second shift an interval
        /// starting at 10:00:05 now starts at 10:00:04. Markers without Parameters keep their
        /// intervals but are still stamped Version 1 by the caller.
        /// </summary>
        private static void SetIntervalliVersion1(Sorgente s)
        {
            if (s.Version == 0 && s.Parameters != null)
            {
                // Version 1
                TimeSpan shift = GetPeriodo(s.Parameters.SrcMeasureId, s.Parameters.MisuraPrincipale);
                foreach (IntervalloDateTime intervallo in s.Intervalli)
                {
                    intervallo.Start -= shift;
                }
            }
        }
        /// <summary>
        /// Writes into a new folder under the user's Downloads, named after the project plus the
        /// current local time down to the second. Each measure reference of each document is
        /// exported with a prefix by category, and the octave and third-octave ones also get the
        /// true flag. The project entity goes last, into a JSON file named after the project, and
        /// that file's path is returned.
        /// </summary>
        public static string ExportProject(Project project)
        {
            string pathProject = Path.Combine($"{Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)}\\Downloads", $"{project.Name}_{DateTime.Now:yyyy_MM_dd_HH_mm_ss}");
            Directory.CreateDirectory(pathProject);
            foreach (Document doc in project.Documents) {
                foreach (MeasureRef measure in doc.SingleMeasures) {
                    ExportMisura2<MeasureDoc>(measure, "MD", project.Name, pathProject);
                }
                foreach (MeasureRef measure in doc.ReportMeasures) {
                    ExportMisura2<MeasureDoc>(measure, "RD", project.Name, pathProject);
                }
                foreach (MeasureRef measure in doc.octaveMeasures) {
                    ExportMisura2<OctaveMeasureDoc>(measure, "OMD", project.Name, pathProject, true);
                }
                foreach (MeasureRef measure in doc.thirdOctaveMeasures) {
                    ExportMisura2<OctaveMeasureDoc>(measure, "OMD", project.Name, pathProject, true);
                }
            }

            string pathStaticMap = Path.Combine(pathProject, project.Name + ".json");
            ExportEntity2<Project>(pathStaticMap, project.Id);

            return pathStaticMap;
        }
        /// <summary>
        /// Returns the name the imported project ended up with. It returns an empty string when the
        /// folder holds no project JSON, when the project import yields null, or when any step
        /// throws; exceptions are logged, not rethrown. Only files directly in the folder are read.
        /// </summary>
        public static string ImportProject(string folder)
        {
            log.Debug("Begin: " + folder);
            string nameProjectAddedRenamed = string.Empty;
            try {
                IEnumerable<string> files = Directory.EnumerateFiles(folder);
                Dictionary<string, object> oldNewIds = new Dictionary<string, object>();
                Dictionary<string , (object doc, string fullname)> timeSerieTempFiles = new Dictionary<string, (object, string)>();
                List<string> attachmentFilenames = new List<string>();
                string staticMapFilename = string.Empty;
                using (IDocumentSession session = Store.OpenSession(Options)) {
                    // Lifts the session's request cap well above the client default so the many
                    // loads and stores of one import fit in a single session.
                    session.Advanced.MaxNumberOfRequestsPerSession = 1000;
                    foreach (string fullname in files)
                    {
                        // Files ending in .ts.json are skipped on this pass. The extension checks
                        // ignore case, but the MD_ and OMD_ prefix checks do not. Any other .json
                        // file is taken as the project file, with the last one enumerated winning,
                        // and every remaining file is kept as an attachment.
                        if (!fullname.ToLower().EndsWith(".ts.json"))
                        {
                            if (Path.GetFileName(fullname).StartsWith("MD_") || Path.GetFileName(fullname).StartsWith("RD_")) {
                                // oldNewIds and timeSerieTempFiles are shared by every
                                // ImportEntity2 call, so the project import later sees whatever
                                // the measure imports recorded in them.
                                ImportEntity2<MeasureDoc>(fullname, oldNewIds, timeSerieTempFiles, session);
                            }
                            else if (Path.GetFileName(fullname).StartsWith("OMD_")) {
                                ImportEntity2<OctaveMeasureDoc>(fullname, oldNewIds, timeSerieTempFiles, session);
                            }
                            else if (fullname.ToLower().EndsWith(".json")) {
                                staticMapFilename = fullname;
                            }
                            else {
                                attachmentFilenames.Add(fullname);
                            }
                        }
                    }
                    // Measure documents are committed before the project is read. If a later step
                    // throws, they stay in the database while the method returns an empty string.
                    session.SaveChanges();
                    Project project = null;
                    if (!string.IsNullOrEmpty(staticMapFilename)) {
                        project = ImportEntity2<Project>(staticMapFilename, oldNewIds, timeSerieTempFiles, session);
                    }
                    if (project != null) {
                        // The name is replaced with GetFreeProjectName's result before time series
                        // and attachments are imported, and that final name is what the method
                        // returns.
                        project.Name = GetFreeProjectName(project.Name, session);
                        // Each entry gathered by ImportEntity2 goes to ImportTimeSerie with its
                        // key, its document and its file name, and all of them are committed
                        // together by the next SaveChanges.
                        foreach (string key in timeSerieTempFiles.Keys) {
                            ImportTimeSerie(timeSerieTempFiles[key].doc, key, timeSerieTempFiles[key].fullname, session);
                        }
                        session.SaveChanges();

                        // Attachments are imported only after the time-series commit and only when
                        // a project was found; with no project JSON they are ignored.
                        foreach (string fullnameAttachment in attachmentFilenames)
                        {
                            ImportAttachment(project, fullnameAttachment, session);
                        }

                        nameProjectAddedRenamed = project.Name;
                    }
                }
            }
            catch (Exception ex) {
                log.Error(ex);
            }
            log.Debug("End: " + nameProjectAddedRenamed);
            return nameProjectAddedRenamed;
        }
        #endregion
        #region misure
        private static IList<Document> GetAllDocuments(IDocumentSession session)
        {
            List<Document> documents = new List<Document>();

            GetDocumentsCommand cmd = new GetDocumentsCommand(0, 128);
            session.Advanced.RequestExecutor.Execute(cmd, session.Advanced.Context);
            
            foreach(var res in cmd.Result.Results)
            {
                string? json = res.ToString();
                if (!string.IsNullOrEmpty(json))
                {
                    Document? doc = JsonConvert.DeserializeObject<Document>(json.Replace("@", ""));
                    if (!string.IsNullOrEmpty(doc?.Name))
                    {
                        documents.Add(doc);
                    }
                }
            }

            return documents;
        }

        /// <summary>
        /// Null bounds widen the read to DateTime.MinValue and MaxValue, that is, the whole series.
        /// Without a reference series, the single range result is wrapped in Values under a freshly
        /// generated Guid key, so the key differs on every call. With a reference series, both
        /// series are fetched for the same window in one multi-range operation, and its details
        /// object is returned as is.
        /// </summary>
        public static TimeSeriesDetails GetAllByDocId(string docId,
                                                      string nameSerie,
                                                      DateTime? timeStart = null,
                                                      DateTime? timeEnd = null,
                                                      string nameSerieRiferimento = "",
                                                      int rifTo = -1)
        {
            DateTime from = timeStart ?? DateTime.MinValue;
            DateTime to = timeEnd ?? DateTime.MaxValue;
            TimeSeriesDetails details = new TimeSeriesDetails();
            using (Store.OpenSession(Options)) {
                if (string.IsNullOrEmpty(nameSerieRiferimento))
                {
                    TimeSeriesRangeResult res = Store.Operations.Send(new GetTimeSeriesOperation(docId, nameSerie, from, to));
                    details.Values = new Dictionary<string, List<TimeSeriesRangeResult>>();
                    details.Values.Add(Guid.NewGuid().ToString(), new List<TimeSeriesRangeResult>() { res });
                }
                else {
                    details = Store.Operations.Send(new GetMultipleTimeSeriesOperation(docId,
                        new List<TimeSeriesRange>() {
                        new TimeSeriesRange() { Name = nameSerie , To = to, From = from },
                        new TimeSeriesRange() { Name = nameSerieRiferimento , To = to, From = from }
                        }));
                }
                return details;
            }
        }
        
        /// <summary>
        /// Returns an empty array when no MeasureDoc has this id. Otherwise it fetches every time
        /// series the session lists for the document, each through GetTimeSerie with the same
        /// window and masks, and combines them with MergeTimeSeries, starting from the empty array.
        /// </summary>
        public static TimeSeriesEntry[] GetAllByDocId4(string docId,
                                                      string nameSerie,
                                                      DateTime? timeStart = null,
                                                      DateTime? timeEnd = null,
                                                      string nameSerieRiferimento = "",
                                                      int rifTo = -1,
                                                      List<IntervalloDateTime>? maschere = null)
        {
            TimeSeriesEntry[] ret = Array.Empty<TimeSeriesEntry>();
            using (IDocumentSession session = Store.OpenSession(Options)) {
                MeasureDoc doc = session.Load<MeasureDoc>(docId);
                if (doc != null) {
                    List<string> timeserieNames = session.Advanced.GetTimeSeriesFor(doc);
                    var TimeSeries = new List<TimeSeriesEntry[]>(timeserieNames.Count);
                    for(int i = 0; i < timeserieNames.Count; ++i)
                        TimeSeries.Add(GetTimeSerie(docId, timeStart, timeEnd, maschere, session, timeserieNames[i]));
                    ret = MergeTimeSeries(ref ret, TimeSeries);
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Missing bounds come from FirstTimeStamp and LastTimeStamp, both given the octave flag;
        /// that lookup is the flag's only use here. The window is cut into slices of (to - from)
        /// divided by half the processor count, kept at least one: on 8 logical processors a
        /// two-hour window gives 30-minute slices. Each slice is read by GetAllByDocId4 on its own
        /// thread-pool task with its own session.
        /// </summary>
        public static TimeSeriesEntry[] GetAllByDocId5(string docId,
                                                  string nameSerie,
                                                  DateTime? timeStart = null,
                                                  DateTime? timeEnd = null,
                                                  string nameSerieRiferimento = "",
                                                  int rifTo = -1,
                                                  List<IntervalloDateTime>? maschere = null,
                                                  bool octave = false)
        {
            BaseLogged.log.Debug("Begin");
            try {
                DateTime from = timeStart ?? (FirstTimeStamp(docId, nameSerie, octave));
                DateTime to = timeEnd ?? (LastTimeStamp(docId, nameSerie, octave));
                TimeSpan ts = (to - from) / Math.Max(Environment.ProcessorCount / 2, 1);
                var TimeSeries = IntervalloDateTime.GetSlices(to, ref from, ref to, ts)
                    .Select(intervallo => Task.Run(() => new { intervallo.Start, Entries = GetAllByDocId4(docId, nameSerie, intervallo.Start, intervallo.End, nameSerieRiferimento, rifTo, maschere) })).ToArray();
                // Array covariance lets the typed task array be passed to Task.WaitAll, which
                // blocks until every slice finishes. A failing slice surfaces as an
                // AggregateException, which is logged and rethrown below.
                Task[] ttt = TimeSeries;
                Task.WaitAll(ttt);
                // Entries are concatenated in the order GetSlices produced the slices, not in the
                // order the tasks finished.
                return TimeSeries.SelectMany(t => t.Result.Entries).ToArray();
            }
            catch (Exception ex) {
                BaseLogged.log.Error(ex);
                throw;
            }
            finally {
                BaseLogged.log.Debug("End");
            }
        }
        /// <summary>
        /// Ranges are read one after another, each in parallel slices, giving one entry array per
        /// range in the order of timeRanges.
        /// </summary>
        public static List<TimeSeriesEntry[]> GetAllByDocId4(string docId,
                                                     string nameSerie,
                                                     IEnumerable<IntervalloDateTime> timeRanges,
                                                     string nameSerieRiferimento = "",
                                                     int rifTo = -1,
                                                     List<IntervalloDateTime>? maschere = null,
                                                     bool octave = false)
        {
            List<TimeSeriesEntry[]> ret = new();
            foreach (IntervalloDateTime range in timeRanges) {
                ret.Add(GetAllByDocId5(docId, nameSerie, range.Start, range.End, nameSerieRiferimento, rifTo, maschere, octave));
            }
            return ret;
        }
        /// <summary>
        /// Builds one TimeHistory per range, in range order. Each entry's value array is placed by
        /// reference into Values at the entry's index, next to its timestamp. No reference series
        /// is read.
        /// </summary>
        public static List<TimeHistory> GetTimeHistoryByDocId4(string docId,
                                                     string nameSerie,
                                                     IEnumerable<IntervalloDateTime> timeRanges,
                                                     List<IntervalloDateTime>? maschere = null,
                                                     bool octave = false)
        {
            List<TimeHistory> ret = new();
            foreach (IntervalloDateTime range in timeRanges) {
                var Timeserie = GetAllByDocId5(docId, nameSerie, range.Start, range.End, "", -1, maschere, octave);
                TimeHistory th = new TimeHistory(Timeserie.Length);
                for (int i = 0; i < Timeserie.Length; ++i) {
                    th.Timestamps[i] = Timeserie[i].Timestamp;
                    th.Values[i] = Timeserie[i].Values;
                }
                ret.Add(th);
            }
            return ret;
        }
        /// <summary>
        /// Builds one TimeHistory by appending each range's entries after the previous ones. With 3
        /// entries from the first range and 2 from the second, both arrays grow from 3 to 5, and
        /// the new entries are copied to positions 3 and 4.
        /// </summary>
        public static TimeHistory GetTimeHistoryByDocId5(string docId,
                                                     string nameSerie,
                                                     IEnumerable<IntervalloDateTime> timeRanges)
        {
            TimeHistory response = new TimeHistory() {
                Timestamps = [],
                Values = []
            };
            foreach (IntervalloDateTime range in timeRanges) {
                var Timeserie = GetAllByDocId5(docId, nameSerie, range.Start, range.End);
                TimeHistory th = new TimeHistory(Timeserie.Length);
                for (int i = 0; i < Timeserie.Length; ++i) {
                    th.Timestamps[i] = Timeserie[i].Timestamp;
                    th.Values[i] = Timeserie[i].Values;
                }
                int Length = response.Timestamps.Length;
                Array.Resize(ref response.Timestamps, Length + th.Timestamps.Length);
                Array.Copy(th.Timestamps, 0, response.Timestamps, Length, th.Timestamps.Length);
                Array.Resize(ref response.Values, Length + th.Values.Length);
                Array.Copy(th.Values, 0, response.Values, Length, th.Values.Length);
            }
            // Only when Period is still zero and there are more than two samples is it derived, in
            // milliseconds, from the gap between the first two timestamps; samples 125 ms apart
            // give 125.
            if (response.Period == 0 && response.Count > 2) {
                response.Period = (response.Timestamps[1] - response.Timestamps[0]).TotalMilliseconds;
            }
            return response;
        }

        public static TimeHistory GetTimeHistoryByDocId4(string docId,
                                                     string nameSerie,
                                                     double period,
                                                     bool octave = false)
        {
            
            // Reads the whole series, with bounds taken from its first and last timestamps, and
            // uses the caller's period instead of deriving one.
            var Timeserie = GetAllByDocId5(docId, nameSerie, octave: octave);
            TimeHistory response = new TimeHistory(Timeserie.Length) {
                Period = period
            };
            for (int i = 0; i < Timeserie.Length; ++i) {
                response.Timestamps[i] = Timeserie[i].Timestamp;
                response.Values[i] = Timeserie[i].Values;
            }
            return response;
        }
        
        /// <summary>
        /// Reads the named attachment and decodes it with RestoreFFTData into timestamp and value
        /// pairs. A missing attachment or an empty decode gives an empty array. Pairs with null
        /// values leave their slot null, so callers must allow null entries.
        /// </summary>
        public static TimeSeriesEntry[] GetFFTByDocId(string docId, string name) {
            TimeSeriesEntry[] ret = Array.Empty<TimeSeriesEntry>();
            byte[]? bytes = GetAttachment(docId, name);
            if (bytes != null) {
                var values = RestoreFFTData(bytes);
                if (values?.Count > 0) {
                    ret = new TimeSeriesEntry[values.Count];
                    for (int i = 0; i < values.Count; ++i) {
                        var (timestamp, val) = values[i];
                        if (val != null) {
                            ret[i] = new TimeSeriesEntry {
                                Timestamp = timestamp,
                                Values = val
                            };
                        }
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Reads the spectral document's series over each interval with the octave flag set, using
        /// metadata.id when Id is null, and reduces each history to a single band. IndexOf matches
        /// the band value exactly against bands and gives -1 when it is absent. Each output sample
        /// is a one-element array holding that band's value, looked up through the history's
        /// timestamp indexer. An empty read gives an empty list.
        /// </summary>
        public static List<TimeHistory> LoadMisuraBanda(OctaveMeasureDoc spectralOriginal, double spectralOriginalBand, IEnumerable<IntervalloDateTime> intervalli, UnitàDiMisura um)
        {
            BaseLogged.log.Debug("Begin");
            List<TimeHistory> ret = new List<TimeHistory>();
            List<TimeHistory>? timeHistorys = GetTimeHistoryByDocId4(spectralOriginal.Id ?? spectralOriginal.metadata.id, spectralOriginal.measureId, intervalli, octave: true);
            if (timeHistorys?.Count > 0) {
                foreach (var timeHistory in timeHistorys) {
                    int isb = spectralOriginal.bands.IndexOf(spectralOriginalBand);
                    TimeHistory time = new TimeHistory(timeHistory.Timestamps.Length);
                    for (int i = 0; i < timeHistory.Timestamps.Length; ++i) {
                        DateTime timestamp = timeHistory.Timestamps[i];
                        time.Timestamps[i] = timestamp;
                        time.Values[i] = [timeHistory[timestamp][isb]];
                    }
                    ret.Add(time);
                }
            }
            BaseLogged.log.Debug("End");
            return ret;
        }
        #endregion

        #region db
        /// <summary>
        /// Hands out a RavenDB session typed as object. It is not disposed here, so each one must
        /// be passed back to CloseSession.
        /// </summary>
        public static object OpenSession() {
            return Store.OpenSession(Options);
        }
        /// <summary>
        /// Disposes the object only if it is a RavenDB session; null and any other object are
        /// ignored.
        /// </summary>
        public static void CloseSession(object sessionObj)
        {
            if (sessionObj != null) {
                if (sessionObj is IDocumentSession session) {
                    session.Dispose();
                }
            }
        }
        /// <summary>
        /// The session is disposed on return, so the entity comes back untracked. A missing id
        /// gives default(T), which is null for reference types.
        /// </summary>
        public static T GetDocMisura<T>(string id)
        {
            T doc = default(T);
            using (IDocumentSession session = Store.OpenSession(Options)) {
                doc = GetDocMisura<T>(id, session);
            }
            return doc;
        }
        public static T GetDocMisura<T>(string id, IDocumentSession session)
        {
            return session.Load<T>(id);
        }
        #endregion

        #region CRUD
        /// <summary>
        /// Removes only what GetAllDocuments returns, at most 128 documents with a non-empty Name,
        /// through RemoveDocument, and commits them in one SaveChanges. When none are found,
        /// nothing is saved.
        /// </summary>
        public static void ClearDb()
        {
            using (IDocumentSession session = Store.OpenSession(Options)) {
                IList<Document> allDocs = GetAllDocuments(session);
                if (allDocs.Count > 0) {
                    foreach (Document doc in allDocs) {
                        RemoveDocument(session, doc);
                    }
                    session.SaveChanges();
                }
            }
        }
        // The ids of a document's measures, which a duplicated project (DuplicaProgetto) shares.
        private static IEnumerable<string> IdMisure(Document d) => d.SingleMeasures.Concat(d.ReportMeasures).Concat(d.octaveMeasures).Concat(d.thirdOctaveMeasures).Concat(d.FFTMeasures).Select(m => m.Id);

        // The project's documents whose measures no other project (a duplicate) lists.
        private static IEnumerable<Document> DocumentiPropri(IDocumentSession session, Project project)
        {
            var altrove = session.Query<Project>().ToList().Where(p => p.Id != project.Id).SelectMany(p => p.Documents).SelectMany(IdMisure).ToHashSet();
            return project.Documents.Where(d => !IdMisure(d).Any(altrove.Contains));
        }
        /// <summary>
        /// Works from the Project passed in, not a freshly loaded copy. Its Documents list decides
        /// what RemoveDocument removes before the project id is deleted, and everything is
        /// committed in one SaveChanges. A document whose measures another project (a duplicate)
        /// still lists stays.
        /// </summary>
        public static void RemoveProject(Project project)
        {
            using (IDocumentSession session = Store.OpenSession(Options)) {
                foreach (var doc in DocumentiPropri(session, project)) {
                    RemoveDocument(session, doc);
                }
                session.Delete(project.Id);
                session.SaveChanges();
            }
        }
        /// <summary>
        /// Does nothing when no project has this id. Deletions are only queued in the session, so
        /// nothing leaves the database until the single SaveChanges at the end commits them all
        /// together.
        /// </summary>
        public static void RemoveProject(string idProject)
        {
            BaseLogged.log.Debug("Begin");

            using (IDocumentSession session = Store.OpenSession(Options)) {
                Project project = session.Load<Project>(idProject);
                if (project != null) {
                    // A document whose measures another project (a duplicate) still lists stays.
                    foreach (var doc in DocumentiPropri(session, project)) {
                        // Each measure category has its own try, so a failure in one, such as a
                        // null list throwing when enumerated, is logged and the remaining
                        // categories are still queued.
                        try { foreach (var measure in doc.SingleMeasures) { session.Delete(measure.Id); } }
                        catch (Exception ex) { BaseLogged.log.Error(ex); }
                        try { foreach (var measure in doc.ReportMeasures) { session.Delete(measure.Id); } }
                        catch (Exception ex) { BaseLogged.log.Error(ex); }
                        try { foreach (var measure in doc.octaveMeasures) { session.Delete(measure.Id); } }
                        catch (Exception ex) { BaseLogged.log.Error(ex); }
                        try { foreach (var measure in doc.thirdOctaveMeasures) { session.Delete(measure.Id); } }
                        catch (Exception ex) { BaseLogged.log.Error(ex); }
                        try { foreach (var measure in doc.FFTMeasures) { session.Delete(measure.Id); } }
                        catch (Exception ex) { BaseLogged.log.Error(ex); }
                        // Obsoleti
                        try {
                            // Unlike the other lists, this one is checked for null and emptiness
                            // before it is enumerated.
                            if (doc?.MisurePerPeriodo?.Count > 0) {
                                foreach (var measure in doc.MisurePerPeriodo) { session.Delete(measure.Id); }
                            }
                        }
                        catch (Exception ex) { BaseLogged.log.Error(ex); }
                        try { foreach (var measure in doc.DettaglioMisure) { session.Delete(measure.Id); } }
                        catch (Exception ex) { BaseLogged.log.Error(ex); }
                    }
                    // Deletes the loaded, tracked entity after all its measures have been queued.
                    session.Delete(project);
                    session.SaveChanges();
                }
            }

            BaseLogged.log.Debug("End");
        }
        /// <summary>
        /// Returns the id of an existing project with the same name, compared ignoring case, or the
        /// id of the newly stored one. SavePlainMap runs in both cases, after the session is
        /// closed.
        /// </summary>
        public static string CreateProject(Project project)
        {
            BaseLogged.log.Debug("Begin");
            string ret = string.Empty;
            using (IDocumentSession session = Store.OpenSession(Options)) {
                // Asks the server for its build number. The name query runs only when the full
                // version starts with "6"; on other servers projects stays null, so a new project
                // is always stored.
                var databaseVersion = Store.Maintenance.Server.Send(new GetBuildNumberOperation());
                BaseLogged.log.Debug("server version: " + databaseVersion.FullVersion);
                List<Project> projects = null;
                if (databaseVersion.FullVersion.StartsWith("6"))
                    projects = session.Query<Project>().Where(prj => !string.IsNullOrEmpty(prj.Name) && prj.Name.Equals(project.Name, StringComparison.InvariantCultureIgnoreCase)).ToList();
                if (projects == null || projects.Count == 0) {
                    StoreNewProject(project, session);
                    session.SaveChanges();
                    // The id is read after SaveChanges, once the project has been stored.
                    ret = project.Id;
                }
                else if (projects?.Count > 0) {
                    ret = projects[0].Id;
                }
            }
            SavePlainMap(project);
            return ret;
        }
        #endregion
    }
}
