/*
 * Public static operations over the RavenDB document store: importing Dl5 measurement files
 * through PopulateDb, creating, saving, duplicating, removing, exporting and importing projects,
 * and reading measures back as time series entries or TimeHistory objects. Wide measure rows are
 * stored as several series named name[0], name[1], ..., each of up to MAX_VALUES columns, and
 * GetAllByDocId4 joins them back into one row per timestamp, while GetAllByDocId5 splits a time
 * range into slices that are read in parallel. Most methods open and dispose their own session.
 * The statistic-analysis methods and SaveProject can instead work in a session the caller got from
 * OpenSession, which the caller must save and close. GetMeasureId keeps the _countParameters
 * counter across calls to number repeated measure names.
 */
using System;
using NodaTime;
using System.Linq;
using System.Buffers;
using System.IO;
using Newtonsoft.Json;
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
using Raven.Client.Documents.Commands.Batches;
using Raven.Client.Documents.Subscriptions;
using System.Reflection;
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
using Raven.Client.Util;
using System.Globalization;
using Raven.Client.Documents.Commands;
using Raven.Client.ServerWide.Operations;

#pragma warning disable SYSLIB0011 // Type or member is obsolete

namespace MiriLia.NsModules.Db
{
	/// <summary>
	/// TimeSerie : Classe che rappresenta il database delle misure con le time series e le interfacce di accesso alle misure;
	/// </summary>
	public partial class TimeSerie : SessionBase
    {
        /// <summary>
        /// Memorizza sul database un file json ds5 che rappresenta una misura con le time series
        /// </summary>
        /// <param name="path"></param>
        /// <param name="idProject"></param>
        /// <param name="name"></param>
        public static void LoadFileDl5(string path, string idProject, string name = null)
        {
            // The whole file is read into memory and deserialized with Newtonsoft.Json. When the
            // content yields null the call does nothing, and the Document that LoadDl5 returns is
            // not passed back to the caller.
            Dl5? dl5 = JsonConvert.DeserializeObject<Dl5>(File.ReadAllText(path));
            if (dl5 != null)
            {
                LoadDl5(idProject, name, dl5);
            }
        }

        /// <summary>
        /// Lets a Dl5 already in memory be imported. PopulateDb runs under a lock, so concurrent
        /// calls are imported one after another, and a null name becomes an empty document name
        /// there. Exceptions from the import reach the caller.
        /// </summary>
        public static Document? LoadDl5(string idProject, string name, Dl5 dl5)
        {
            return PopulateDb(dl5, idProject, name);
        }

        /// <summary>
        /// Load: query the database;
        /// </summary>
        /// <returns> IList<Document> </returns>
        public static IList<Document> load()
        {
            // Lists the documents in a short-lived session. The result comes from GetAllDocuments,
            // so it holds at most 128 entries, and only those that deserialize with a non-empty
            // Name.
            List<Document> result = new List<Document>();
            using (var session = Store.OpenSession(Options))
            {
                result = GetAllDocuments(session).ToList();
            }
            return result;
        }

        #region Spettri
        #endregion
        
        /// <summary>
        /// Ottiene il progetto da un id.
        /// </summary>
        /// <param name="idProject"></param>
        /// <returns></returns>
        public static Project LoadProject(string idProject)
        {
            // Returns null when no project has this id. The session is disposed before returning,
            // so edits to the returned project are not tracked; they reach the database only
            // through SaveProject.
            Project project = null;
            using (var session = Store.OpenSession(Options))
            {
                project = session.Load<Project>(idProject);
            }
            return project;
        }

        /// <summary>
        /// Called at the start of SaveProject. Every marker of the project first gets its interval
        /// starts corrected by SetIntervalliVersion1 and then has Version set to 1, so the
        /// correction is applied once per marker. A marker with a higher version is also set to 1.
        /// </summary>
        private static void SetSorgentiVersion(Project p)
        {
            if (p.Markers?.Count > 0)
            {
                foreach (Sorgente s in p.Markers)
                {
                    SetIntervalliVersion1(s);
                    s.Version = 1;
                }
            }
        }

        /// <summary>
        /// Only markers still at Version 0 that have Parameters are shifted: each interval start
        /// moves back by one integration period of the marker's main measure. With a 125 ms period,
        /// a start at 10:00:00.125 becomes 10:00:00.000; End is left as it is.
        /// </summary>
        private static void SetIntervalliVersion1(Sorgente s)
        {
            if (s.Version == 0 && s.Parameters != null) //I precedenti alla version 1 avevano sempre periodo 125ms con 2 settori
            {
                // GetPeriodo measures the gap between the first two entries of that series, trying
                // the octave collection before the single-measure one, and falls back to 125 ms
                // when neither gives a gap.
                TimeSpan interval = GetPeriodo(s.Parameters.SrcMeasureId, s.Parameters.MisuraPrincipale);
                foreach (var inter in s.Intervalli)
                {
                    inter.Start -= interval;
                }
            }
        }

        /// <summary>
        /// Esporta un progetto
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public static string ExportProject(Project project)
        {
            // The export folder lies in the user's Downloads folder and is named after the project
            // and the local time to the second, as Name_yyyy_MM_dd_HH_mm_ss. Two exports of the
            // same project within one second therefore write into the same folder.
            string rootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", $"{project.Name}_{DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss")}");
            Directory.CreateDirectory(rootFolder);
            // The measures of every document are written before the project file. Single and
            // report measures get the MD_ prefix and octave and third-octave measures get OMD_,
            // the prefixes that ImportProject dispatches on. FFT and per-period measure lists are
            // not written here.
            foreach (Document d in project.Documents)
            {
                foreach (var m in d.SingleMeasures)
                {
                    ExportMisura2<MeasureDoc>(m, "MD", project.Name, rootFolder);
                }
                foreach (var m in d.ReportMeasures)
                {
                    ExportMisura2<MeasureDoc>(m, "MD", project.Name, rootFolder);
                }
                foreach (var m in d.octaveMeasures)
                {
                    // The true flag is passed down to the time series readers, so that
                    // FirstTimeStamp and LastTimeStamp query the octave collection for these
                    // documents.
                    ExportMisura2<OctaveMeasureDoc>(m, "OMD", project.Name, rootFolder, true);
                }
                foreach (var m in d.thirdOctaveMeasures)
                {
                    ExportMisura2<OctaveMeasureDoc>(m, "OMD", project.Name, rootFolder, true);
                }
            }
            // The project JSON is named after the project and written last. For a Project,
            // ExportEntity2 writes its attachments next to it instead of time series. The returned
            // path points at this project file.
            string projectPath = Path.Combine(rootFolder, project.Name + ".json");
            ExportEntity2<Project>(projectPath, project.Id, false);
            return projectPath;
        }

        /// <summary>
        /// Importa un progetto
        /// </summary>
        /// <param name="folder"></param>
        public static string ImportProject(string folder)
        {
            // Imports a folder written by ExportProject in two passes. First, measure files are
            // stored with new ids and recorded in nuoviId, mapping each old id to its entity. Then
            // the project file is read with those old ids replaced, renamed to a free name, and
            // given its time series and attachment files. Any exception is logged and yields an
            // empty return, as does a folder without a project file; otherwise the project's final
            // name is returned.
            BaseLogged.log.Debug("Begin: " + folder);
            string ret = String.Empty;
            try
            {
                // Only the folder itself is listed, not its subfolders, and the files come in
                // whatever order the file system enumeration yields.
                var files = Directory.EnumerateFiles(folder);
                Dictionary<string, object> nuoviId = new Dictionary<string, object>();
                Dictionary<string, (object entity, string pathName)> tsFiles = new Dictionary<string, (object entity, string pathName)>();
                List<string> attachments = new List<string>();
                string projectFile = string.Empty;
                using (var session = Store.OpenSession(Options))
                {
                    // The import makes many round trips in one session, since ImportAttachment
                    // saves after every file, so the session's request limit is raised to 1000 to
                    // keep it from refusing further requests.
                    session.Advanced.MaxNumberOfRequestsPerSession = 1000;
                    foreach (string f in files)
                    {
                        // Time series files are not handled in this loop. ImportEntity2 finds them
                        // by the file name of the entity they belong to and queues them in
                        // tsFiles.
                        if (!f.ToLower().EndsWith(".ts.json"))
                        {
                            // The MD_ and OMD_ prefix checks are case-sensitive, unlike the
                            // extension checks, which lower-case the path first.
                            if (Path.GetFileName(f).StartsWith("MD_") == true)
                            {
                                ImportEntity2<MeasureDoc>(f, nuoviId, tsFiles, session);
                            }
                            else if (Path.GetFileName(f).StartsWith("OMD_") == true)
                            {
                                ImportEntity2<OctaveMeasureDoc>(f, nuoviId, tsFiles, session);
                            }
                            else if (f.ToLower().EndsWith(".json"))
                            {
                                // Any other JSON file is taken as the project; when the folder
                                // holds several, the last one enumerated is used.
                                projectFile = f;
                            }
                            else
                            {
                                // Everything else, such as the images and tables that
                                // ExportAttachments wrote, is stored as a project attachment once
                                // the project exists.
                                attachments.Add(f);
                            }
                        }
                    }
                    // The measures must be in nuoviId before the project file is read, because
                    // ImportEntity2 rewrites the project's measure ids from that map. Saving here
                    // also lets the server complete ids that end in a slash, so the map's entities
                    // carry their final ids when the project text is rewritten.
                    session.SaveChanges();
                    Project p = null;
                    if (string.IsNullOrEmpty(projectFile) == false)
                    {
                        p = ImportEntity2<Project>(projectFile, nuoviId, tsFiles, session);
                    }
                    if (p != null)
                    {
                        // ImportEntity2 already chose the project's document id from its imported
                        // name; only the Name property receives the numbered variant from
                        // GetFreeProjectName, e.g. Site 1 when Site already exists.
                        p.Name = GetFreeProjectName(p.Name, session);
                        foreach (var ts in tsFiles.Keys)
                        {
                            // Each queued .ts.json file is appended to the series of the entity
                            // stored earlier in this session. ImportTimeSerie imports only part-0
                            // files and splits their rows again.
                            ImportTimeSerie(tsFiles[ts].entity, ts, tsFiles[ts].pathName, session);
                        }
                        // The series and the project are written before the attachments, since
                        // ImportAttachment stores each file on the tracked project and saves after
                        // it.
                        session.SaveChanges();
                        foreach (string a in attachments)
                        {
                            ImportAttachment(p, a, session);
                        }
                        // The caller gets the final, possibly numbered name, which may differ from
                        // the name in the project file.
                        ret = p.Name;
                    }
                }
            }
            catch (Exception e)
            {
                BaseLogged.log.Error(e);
            }
            BaseLogged.log.Debug("End: " + ret);
            return ret;
        }

        #region GetDatabaseData
        #region GetDocumentiCompleti

        /// <summary>
        /// Get all document from id doc;
        /// </summary>
        /// <returns></returns>
        private static IList<Document> GetAllDocuments(IDocumentSession session)
        {
            // Uses a raw GetDocumentsCommand that starts at 0 with a page size of 128, so
            // documents of every collection are fetched but anything past the first 128 is not
            // seen. Each raw result is turned into JSON text, stripped of '@', deserialized as a
            // Document, and kept only when its Name is not empty.
            List<Document> result = new List<Document>();
            var command = new GetDocumentsCommand(0, 128);
            session.Advanced.RequestExecutor.Execute(command, session.Advanced.Context);

            foreach (var item in command.Result.Results)
            {
                string json = item.ToString();
                if (!string.IsNullOrEmpty(json))
                {
                    json = json.Replace("@", ""); //si porta il carattere @ nella desierializzazione dei tipi interni.
                    // A JSON item that deserializes to null does not throw; the null-conditional
                    // Name check below skips it.
                    Document doc = JsonConvert.DeserializeObject<Document>(json);
                    if (!string.IsNullOrEmpty(doc?.Name))
                    {
                        result.Add(doc);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Get all, serie temporali da id doc + name serie;
        /// </summary>
        /// <param name="docId"></param>
        /// <param name="nameSerie"></param>
        /// <returns></returns>
        public static Raven.Client.Documents.Operations.TimeSeries.TimeSeriesDetails GetAllByDocId(string docId, string nameSerie, DateTime? timeStart = null, DateTime? timeEnd = null, string nameSerieRiferimento = "", int rifTo = -1)
        {
            // Missing bounds become DateTime.MinValue and DateTime.MaxValue, which request the
            // whole series.
            var start = timeStart ?? DateTime.MinValue;
            var end = timeEnd ?? DateTime.MaxValue;
            Raven.Client.Documents.Operations.TimeSeries.TimeSeriesDetails result = new Raven.Client.Documents.Operations.TimeSeries.TimeSeriesDetails();
            using (var session = Store.OpenSession(Options))
            {
                // Without a reference series, a single GetTimeSeriesOperation is sent and its
                // range result is wrapped in TimeSeriesDetails under a random Guid key, so callers
                // read both cases through the same Values dictionary. With a reference, both
                // series are fetched over the same range in one GetMultipleTimeSeriesOperation.
                if (string.IsNullOrEmpty(nameSerieRiferimento))
                {
                    Raven.Client.Documents.Operations.TimeSeries.TimeSeriesRangeResult d = Store.Operations.Send(new Raven.Client.Documents.Operations.TimeSeries.GetTimeSeriesOperation(docId, nameSerie, start,
                        end));
                    result.Values = new Dictionary<string, List<Raven.Client.Documents.Operations.TimeSeries.TimeSeriesRangeResult>>();
                    result.Values.Add(Guid.NewGuid().ToString(), new List<Raven.Client.Documents.Operations.TimeSeries.TimeSeriesRangeResult>() { d });
                }
                else
                {
                    result = Store.Operations.Send(new Raven.Client.Documents.Operations.TimeSeries.GetMultipleTimeSeriesOperation(docId,
                        new List<Raven.Client.Documents.Operations.TimeSeries.TimeSeriesRange>()
                        {
                                new Raven.Client.Documents.Operations.TimeSeries.TimeSeriesRange()
                                {
                                    Name = nameSerie, From = start, To = end
                                },
                                new Raven.Client.Documents.Operations.TimeSeries.TimeSeriesRange()
                                {
                                    Name = nameSerieRiferimento, From = start, To = end
                                }
                        }
                        ));
                }
                return result;
            }
        }

        /// <summary>
        /// Get all, serie temporali da id doc + name serie;
        /// </summary>
        /// <param name="docId">Guid Documento</param>
        /// <param name="nameSerie">Lista delle serie da prelevare, il primo "elemento" sarà trattato come riferimento.</param>
        /// <param name="timeStart"></param>
        /// <param name="timeEnd"></param>
        /// <returns></returns>
        public static Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] GetAllByDocId4(string docId, string nameSerie, DateTime? timeStart = null, DateTime? timeEnd = null, string nameSerieRiferimento = "", int rifTo = -1, List<IntervalloDateTime> maschere = null)
        {
            // Reads all time series stored on the measure document. Each part, such as LAeq[0] and
            // LAeq[1], is streamed within the bounds with masked points removed, and the parts are
            // joined column by column into one entry per timestamp. An empty array comes back when
            // nothing loads under docId or when the first part has no entries.
            Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] ret = Array.Empty<Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry>();
            using (var session = Store.OpenSession(Options))
            {
                MeasureDoc md = session.Load<MeasureDoc>(docId);
                if (md != null)
                {
                    List<string> serie = session.Advanced.GetTimeSeriesFor(md);
                    var seriesParts = new List<Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[]>(serie.Count);
                    for (int i = 0; i < serie.Count; i++)
                    {
                        seriesParts.Add(GetTimeSerie(docId, timeStart, timeEnd, maschere, session, serie[i]));
                    }
                    // MergeTimeSeries pairs rows by position, not by timestamp, and takes the
                    // timestamps from the first part, so the parts are expected to hold the same
                    // rows. With parts of 32 and 8 values per row, the result has 40 values per
                    // row.
                    ret = MergeTimeSeries(ref ret, seriesParts);
                }
            }
            
            return ret;
        }

         /// <summary>
        /// Get all, serie temporali da id doc + name serie;
        /// </summary>
        /// <param name="docId">Guid Documento</param>
        /// <param name="nameSerie">Lista delle serie da prelevare, il primo "elemento" sarà trattato come riferimento.</param>
        /// <param name="timeStart"></param>
        /// <param name="timeEnd"></param>
        /// <returns></returns>
        public static Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] GetAllByDocId5(string docId, string nameSerie, DateTime? timeStart = null, DateTime? timeEnd = null, string nameSerieRiferimento = "", int rifTo = -1, List<IntervalloDateTime> maschere = null, bool octave = false)
        {
            BaseLogged.log.Debug("Begin");
            try
            {

                // A null or DateTime.MinValue bound is replaced by the stored first or last
                // timestamp; those lookups query the octave collection when octave is true.
                var start = timeStart != null && timeStart != DateTime.MinValue ? timeStart.Value : FirstTimeStamp(docId, nameSerie, octave);

                var end = timeEnd != null && timeEnd != DateTime.MinValue ? timeEnd.Value : LastTimeStamp(docId, nameSerie, octave);

                // The range is cut into one slice per two processor cores, with at least one
                // slice: on 8 cores a 4-hour range gives four slices of 1 hour. Each slice runs in
                // its own task through GetAllByDocId4, which opens its own session, so no session
                // is shared between threads.
                var delta = (end - start) / Math.Max(Environment.ProcessorCount / 2, 1); // diviso numero processori della cpu

                // IntervalloDateTime.GetSlices produces the sub-ranges, and each task carries the
                // slice start along with its entries.
                var slices = IntervalloDateTime.GetSlices(end, ref start, ref end, delta)
                            .Select(intervallo => Task.Run(() => new
                            {
                                intervallo.Start,
                                Entries = GetAllByDocId4(
                                            docId,
                                            nameSerie,
                                            intervallo.Start,
                                            intervallo.End,
                                            nameSerieRiferimento,
                                            rifTo,
                                            maschere
                                       )
                            })
                          ).ToArray();

                // A failed slice makes WaitAll throw an AggregateException, which is logged and
                // rethrown to the caller.
                Task.WaitAll(slices);

                // Entries are concatenated in the order of the slice array, not in the order the
                // tasks finish, so the result stays in time order as long as the slices are in
                // time order.
                return slices.SelectMany(t => t.Result.Entries).ToArray();
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error(ex);
                throw;

            }
            finally
            {
                BaseLogged.log.Debug("End");
            }
        }

        /// <summary>
        /// Get all, serie temporali da id doc + name serie;
        /// </summary>
        /// <param name="docId">Guid Documento</param>
        /// <param name="nameSerie">Lista delle serie da prelevare, il primo "elemento" sarà trattato come riferimento.</param>
        /// <param name="timeRanges"></param>
        /// <returns></returns>
        public static List<Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[]> GetAllByDocId4(string docId, string nameSerie, IEnumerable<IntervalloDateTime> timeRanges, string nameSerieRiferimento = "", int rifTo = -1, 
            List<IntervalloDateTime> maschere = null, bool octave = false)
        {
            // Produces one array per range, in the order of timeRanges. Each range goes through
            // the parallel reader GetAllByDocId5, so a range with a null or MinValue bound reaches
            // to the stored first or last entry.
            List<Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[]> result = new List<Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[]>();
            foreach (var intervallo in timeRanges)
            {
                result.Add(GetAllByDocId5(docId, nameSerie, intervallo.Start, intervallo.End, nameSerieRiferimento, rifTo, maschere, octave));
            }
            return result;
        }

        /// <summary>
        /// Get all, serie temporali da id doc + name serie;
        /// </summary>
        /// <param name="docId">Guid Documento</param>
        /// <param name="nameSerie">Lista delle serie da prelevare, il primo "elemento" sarà trattato come riferimento.</param>
        /// <param name="timeRanges"></param>
        /// <returns></returns>
        public static List<TimeHistory> GetTimeHistoryByDocId4(string docId, string nameSerie, IEnumerable<IntervalloDateTime> timeRanges, List<IntervalloDateTime> maschere = null, bool octave = false)
        {
            // Each range becomes its own TimeHistory whose Timestamps and Values arrays share the
            // entry index; the value arrays are the entries' own arrays, not copies. The octave
            // flag selects the collection used when a bound must be looked up.
            List<TimeHistory> result = new List<TimeHistory>();
            foreach (var intervallo in timeRanges)
            {
                var serie = GetAllByDocId5(docId, nameSerie, intervallo.Start, intervallo.End, "", -1, maschere, octave);
                TimeHistory th = new TimeHistory(serie.Length);
                for (int i = 0; i < serie.Length; i++)
                {
                    th.Timestamps[i] = serie[i].Timestamp;
                    th.Values[i] = serie[i].Values;
                }
                result.Add(th);
            }
            return result;
        }

        /// <summary>
        /// Get all, serie temporali da id doc + name serie;
        /// </summary>
        /// <param name="docId">Guid Documento</param>
        /// <param name="nameSerie">Lista delle serie da prelevare, il primo "elemento" sarà trattato come riferimento.</param>
        /// <param name="timeRanges"></param>
        /// <returns></returns>
        public static TimeHistory GetTimeHistoryByDocId5(string docId, string nameSerie, IEnumerable<IntervalloDateTime> timeRanges)
        {
            // Joins all ranges into one TimeHistory by growing both arrays and copying each
            // range's data after what is already there. Ranges of 10 and 5 entries give 15
            // entries, with the second range starting at index 10. Both arrays grow by the same
            // length because each range fills them in step.
            TimeHistory result = new TimeHistory() { Timestamps = new DateTime[0], Values = new double[0][] };
            foreach (var intervallo in timeRanges)
            {
                var serie = GetAllByDocId5(docId, nameSerie, intervallo.Start, intervallo.End);
                TimeHistory th = new TimeHistory(serie.Length);
                for (int i = 0; i < serie.Length; i++)
                {
                    th.Timestamps[i] = serie[i].Timestamp;
                    th.Values[i] = serie[i].Values;
                }
                int len = result.Timestamps.Length;
                Array.Resize(ref result.Timestamps, len + th.Timestamps.Length);
                Array.Copy(th.Timestamps, 0, result.Timestamps, len, th.Timestamps.Length);
                Array.Resize(ref result.Values, len + th.Values.Length);
                Array.Copy(th.Values, 0, result.Values, len, th.Values.Length);
            }
            // When no period was set and there are at least three entries, the period is derived
            // from the gap between the first two timestamps in milliseconds; timestamps 0.125 s
            // apart give 125.
            if (result.Period == 0 && result.Count > 2)
            {
                result.Period = (result.Timestamps[1] - result.Timestamps[0]).TotalMilliseconds;
            }
            return result;
        }

        /// <summary>
        /// Reads the whole series without masks and takes the period from the caller instead of
        /// deriving it; ExportTimeSeries passes 0.
        /// </summary>
        public static TimeHistory GetTimeHistoryByDocId4(string docId, string nameSerie, double period, bool octave = false)
        {
            var serie = GetAllByDocId5(docId, nameSerie, null, null, "", -1, null, octave);
            TimeHistory ret = new TimeHistory(serie.Length) { Period = period };

            for (int i = 0;  i < serie.Length; i++)
            {
                ret.Timestamps[i] = serie[i].Timestamp;
                ret.Values[i] = serie[i].Values;
            }
            return ret;
        }

        /// <summary>
        /// Spectra stored as GENERIC are kept as a binary attachment written by AddFFTAttachment
        /// rather than as time series. This method decodes that attachment with RestoreFFTData into
        /// one entry per stored row, with missing values coming back as NaN.
        /// </summary>
        public static Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] GetFFTByDocId(string docId,  string name)
        {
            Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] ret = [];

            byte[] attach = GetAttachment(docId, name);

            // GetAttachment returns an empty array when nothing is found.
            if (attach?.Length > 0) {
                // A truncated or foreign attachment makes the BinaryReader inside RestoreFFTData
                // throw, and the exception reaches the caller.
                var valori = RestoreFFTData(attach);

                if (valori?.Count > 0)
                {
                    ret = new Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[valori.Count];

                    for (int i = 0; i < valori.Count; i++)
                    {
                        var time = valori[i].Item1;

                        var envelope = valori[i].Item2;
  
                        if (envelope != null)
                        {
                            ret[i] = new Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry{ Timestamp = time, Values = envelope };
                        }    
                    }
                }
            }

            return ret;
        }



        /// <summary>
        /// Extracts one band from a spectral measure. The full spectral rows of each interval are
        /// read from the octave collection, and the band's position is looked up in the measure's
        /// band list. Each interval then yields a TimeHistory of one-value rows holding that band.
        /// The measure id falls back to metadata.id when Id is null.
        /// </summary>
        public static List<TimeHistory> LoadMisuraBanda(OctaveMeasureDoc spectralOriginal, double spectralOriginalBand,  IEnumerable<IntervalloDateTime> intervalli, UnitàDiMisura um)
        {
            BaseLogged.log.Debug("Begin");
            List<TimeHistory> ret = new List<TimeHistory>();
            var serie = GetTimeHistoryByDocId4(spectralOriginal.Id ?? spectralOriginal.metadata.id, spectralOriginal.measureId, intervalli, null, true);
            if (serie?.Count > 0)
            {                
                foreach (var s in serie)
                {
                    var index = spectralOriginal.bands.IndexOf(spectralOriginalBand);

                    TimeHistory value = new TimeHistory(s.Timestamps.Length);

                    for (int i = 0; i < s.Timestamps.Length; i++)
                    {
                        var ts = s.Timestamps[i];
                        value.Timestamps[i] = ts;

                        // s[ts] looks up the row of that timestamp through TimeHistory's indexer.
                        // For band 1000 at position 3 in bands, the value at column 3 is kept.
                        value.Values[i] = new double[] { s[ts][index] };
                    }

                    ret.Add(value);
                }

            }
            BaseLogged.log.Debug("End");
            return ret;
        }

        #endregion GetDocumentiCompleti

        #region GetTimeSerieByDocId

        /// <summary>
        /// Metodo per aprire la sessione;
        /// </summary>
        /// <returns> Session</returns>
        public static Object OpenSession()
        {
            // Hands out a session typed as object, so callers need no RavenDB types. The session
            // is then passed to the sessionObj methods, saved with SaveChanges(object), and must
            // be disposed through CloseSession.
            return Store.OpenSession(Options);
        }

        /// <summary>
        /// Chiude la sessione:
        /// </summary>
        /// <param name="sessionObj"></param>
        public static void CloseSession(Object sessionObj)
        {
            // Null and objects that are not document sessions are ignored.
            if (sessionObj != null)
            {
                if (sessionObj is IDocumentSession session)
                {
                    session.Dispose();
                }
            }
        }

        /// <summary>
        /// Get Documento Misura by id;
        /// </summary>
        /// <returns></returns>
        public static T GetDocMisura<T>(string id)
        {
            // The session is disposed before returning, so the loaded entity is no longer tracked
            // and edits to it are not saved. default(T) comes back when nothing loads under the
            // id.
            T ret;
            ret = default(T);

            using (var session = Store.OpenSession(Options))
            {
                ret = GetDocMisura<T>(id, session);
            }

            return ret;
        }

        /// <summary>
        /// Get Documento Misura by id;
        /// </summary>
        /// <returns></returns>
        public static T GetDocMisura<T>(string id, IDocumentSession session)
        {
            // Loads in the caller's session, so changes to the result are written by that
            // session's SaveChanges.
            return session.Load<T>(id);
        }
        #endregion
        #endregion

        /// <summary>
        /// Elmina i documenti dal database;
        /// </summary>
        public static void ClearDb()
        {
            // Removes the documents that GetAllDocuments finds, at most 128 with a non-empty Name,
            // together with their measures, in one batch saved at the end. When none are found,
            // nothing is saved.
            using (var session = Store.OpenSession(Options))
            {
                IList<Document> documents = GetAllDocuments(session);
                if (documents.Count > 0)
                {
                    foreach (var d in documents)
                    {
                        RemoveDocument(session, d);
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
            // All projects are loaded and filtered in memory, and the measure ids of every other
            // project go into a set. A document is kept out of deletion when any one of its
            // measure ids is in that set.
            var altrove = session.Query<Project>().ToList().Where(p => p.Id != project.Id).SelectMany(p => p.Documents).SelectMany(IdMisure).ToHashSet();
            return project.Documents.Where(d => !IdMisure(d).Any(altrove.Contains));
        }

        /// <summary>
        /// Eliminazione di un progetto
        /// </summary>
        /// <param name="project"></param>
        public static void RemoveProject(Project project)

        {
            // Owned documents and their measures are marked for deletion in the same session as
            // the project, so the single SaveChanges writes all the deletions together.
            using (IDocumentSession session = Store.OpenSession(Options))
            {
                // A document whose measures another project (a duplicate) still lists stays.
                foreach (var d in DocumentiPropri(session, project))
                {
                    RemoveDocument(session, d);
                }
                // The project is deleted by id, so the passed instance need not come from this
                // session.
                session.Delete(project.Id);
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Eliminazione di un progetto
        /// </summary>
        /// <param name="idProject"></param>
        public static void RemoveProject(string idProject)
        {
            BaseLogged.log.Debug("Begin");
            using (var session = Store.OpenSession(Options))
            {
                var project = session.Load<Project>(idProject);
                // An unknown id leaves the database unchanged.
                if (project != null)
                {
                    // Each measure list has its own try, so a null list or a failed delete in one
                    // does not stop the others; the project is deleted either way. A document whose
                    // measures another project (a duplicate) still lists stays.
                    foreach (var d in DocumentiPropri(session, project))
                    {
                        try
                        {
                            foreach (var m in d.SingleMeasures)
                            {
                                session.Delete(m.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            BaseLogged.log.Error(ex);
                        }
                        try
                        {
                            foreach (var m in d.ReportMeasures)
                            {
                                session.Delete(m.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            BaseLogged.log.Error(ex);
                        }
                        try
                        {
                            foreach (var m in d.octaveMeasures)
                            {
                                session.Delete(m.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            BaseLogged.log.Error(ex);
                        }
                        try
                        {
                            foreach (var m in d.thirdOctaveMeasures)
                            {
                                session.Delete(m.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            BaseLogged.log.Error(ex);
                        }
                        try
                        {
                            foreach (var m in d.FFTMeasures)
                            {
                                session.Delete(m.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            BaseLogged.log.Error(ex);
                        }
                        try
                        {
                            // Unlike the other lists, the per-period list is checked for null and
                            // emptiness before it is walked.
                            if (d?.MisurePerPeriodo?.Count > 0)
                            {
                                foreach (var m in d.MisurePerPeriodo)
                                {
                                    session.Delete(m.Id);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            BaseLogged.log.Error(ex);
                        }
                        try
                        {
                            foreach (var m in d.DettaglioMisure)
                            {
                                session.Delete(m.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            BaseLogged.log.Error(ex);
                        }
                    }
                    // The project was loaded in this session, so it is deleted by entity. The
                    // single SaveChanges then writes every measure deletion together with the
                    // project deletion, and a failure there reaches the caller.
                    session.Delete(project);
                    session.SaveChanges();
                }
            }
            BaseLogged.log.Debug("End");
        }

        public static string CreateProject(Project project)
        {
            // Stores the project under the id Name/ unless a project with the same name, compared
            // ignoring case, already exists; in that case the existing project's id is returned
            // and nothing is stored. The name lookup runs only when the server's full version
            // starts with 6; otherwise the project is always stored. The floor map bitmaps are
            // saved afterwards in both cases.
            BaseLogged.log.Debug("Begin");
            string ret = string.Empty;
            using (var session = Store.OpenSession(Options))
            {
                // Asks the server for its build number through the maintenance API; only its
                // FullVersion string is used.
                var serverVersion = Store.Maintenance.Server.Send(new GetBuildNumberOperation());
                BaseLogged.log.Debug("server version: " + serverVersion.FullVersion);
                List<Project> prjs = null;
                if (serverVersion.FullVersion.StartsWith("6") == true)
                {
                    prjs = session?.Query<Project>()?.Where(prj => !string.IsNullOrEmpty(prj.Name) && prj.Name.Equals(project.Name, StringComparison.InvariantCultureIgnoreCase))?.ToList();
                }
                if ((prjs == null) || (prjs.Count == 0))
                {
                    StoreNewProject(project, session);
                    session.SaveChanges();
                    // After SaveChanges the session has completed the id that ends in a slash, so
                    // project.Id holds the final id.
                    ret = project.Id;
                }
                else
                {
                    if (prjs?.Count > 0)
                    {
                        ret = prjs[0].Id;
                    }
                }
            }

            // SavePlainMap runs outside the session above. When the project has floor maps, it
            // saves the project again through SaveProject.
            SavePlainMap(project);
            return ret;
        }

        /// <summary>
        /// Salva il progetto sul database.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="savePlainMap"></param>
        /// <param name="sessionObj"></param>
        public static void SaveProject(Project project, bool savePlainMap = true, Object sessionObj = null)
        {
            // Writes an edited project into its stored copy, and the order matters. Markers are
            // upgraded first. New spectra and new measures are stored next, because they can
            // change the measure ids the documents refer to. Then the stored project is loaded and
            // its fields and documents are replaced by the edited ones, and measure names are
            // pushed into the measure documents. Screenshots, report tables and floor maps are
            // synchronized last.
            BaseLogged.log.Debug("Begin");
            IDocumentSession session = null;
            try
            {
                SetSorgentiVersion(project);
                // When the caller passes a session, the changes are left in it and it is neither
                // saved nor closed here; the caller must call SaveChanges. Without a session, one
                // is opened, saved and disposed here.
                if (sessionObj is IDocumentSession)
                {
                    session = sessionObj as IDocumentSession;
                }
                else
                {
                    session = Store.OpenSession(Options);
                }
                if (session != null)
                {
                    SetNuoviSpettri(session, project);
                    AddNuoveMisure(session, project);
                    // The stored project is loaded and overwritten field by field. When no project
                    // has this id, p is null, the next line throws, and the exception is logged
                    // and rethrown.
                    Project p = session.Load<Project>(project.Id);
                    p.Name = project.Name;
                    p.Descrizione = project.Descrizione;
                    p.Building = project.Building;
                    p.Config = project.Config;
                    p.Reports = project.Reports;
                    p.DataUltimaModifica = project.DataUltimaModifica;
                    p.Viste = project.Viste;
                    p.Markers = project.Markers;
                    p.Tonali = project.Tonali;

                    // Maps each measure id to the name its reference carries. The first name seen
                    // wins when an id appears more than once, and report measures are not
                    // collected.
                    Dictionary<string, string> idToName = new();
                    foreach (Document d in project.Documents)
                    {
                        // Statistics are taken from the stored document with the same metadata id,
                        // not from the edited one; a document not yet stored gets empty
                        // statistics.
                        var fnd = p.Documents.FirstOrDefault(dbd => dbd.metadata.id == d.metadata.id);
                        d.StatisticsTime = fnd?.StatisticsTime ?? new();
                        d.StatisticsEvents = fnd?.StatisticsEvents ?? new();
                        foreach (MeasureRef m in d.SingleMeasures)
                        {
                            if (!idToName.ContainsKey(m.Id))
                            {
                                idToName.Add(m.Id, m.Name);
                            }
                        }
                        foreach (MeasureRef m in d.octaveMeasures)
                        {
                            if (!idToName.ContainsKey(m.Id))
                            {
                                idToName.Add(m.Id, m.Name);
                            }
                        }
                        foreach (MeasureRef m in d.thirdOctaveMeasures)
                        {
                            if (!idToName.ContainsKey(m.Id))
                            {
                                idToName.Add(m.Id, m.Name);
                            }
                        }
                        foreach (MeasureRef m in d.FFTMeasures)
                        {
                            if (!idToName.ContainsKey(m.Id))
                            {
                                idToName.Add(m.Id, m.Name);
                            }
                        }
                        foreach (MeasureRef m in d.MisurePerPeriodo)
                        {
                            if (!idToName.ContainsKey(m.Id))
                            {
                                idToName.Add(m.Id, m.Name);
                            }
                        }
                        // SetImpulsi writes the impulse repetitions as a separate time series and
                        // clears them from the document, so they are not saved inside the project.
                        SetImpulsi(session, d);
                    }
                    // The edited documents replace the stored list on the tracked project, so
                    // SaveChanges writes them.
                    p.Documents = project.Documents;
                    var obj = JsonConvert.SerializeObject(p);
                    // Loading many ids at once returns a dictionary that holds null for ids with
                    // no document, hence the null check. Only names that differ are changed.
                    var nms = session.Load<MeasureDoc>(idToName.Keys);
                    foreach (var key in nms.Keys)
                    {
                        if (nms[key] != null)
                        {
                            if (nms[key].name != idToName[key])
                            {
                                nms[key].name = idToName[key];
                            }
                        }
                    }

                    // Only a session opened here is saved here.
                    if (sessionObj == null)
                    {
                        session.SaveChanges();
                    }
                    // Screenshots and tables go through their own sessions, each saved at once, so
                    // they are written even when the caller's session is saved later or not at
                    // all.
                    SetScreenShots(project.Id, project.Reports);
                    SetReportTables(project.Id, project.Reports);

                    if (savePlainMap == true)
                    {
                        SavePlainMap(project);
                    }

                    if (sessionObj == null)
                    {
                        CloseSession(session);
                    }
                }
            }
            catch (Exception e)
            {
                BaseLogged.log.Error(e);
                throw;
            }
            finally
            {
                // Disposes the session opened here, also when an exception is rethrown; a caller's
                // session is left open.
                if ((sessionObj == null) && (session != null))
                {
                    CloseSession(session);
                }
            }
            BaseLogged.log.Debug("End");
        }

        /// <summary>
        /// Stores the passed project as a new one, with the id Name/ and with creation and
        /// modification dates set to now. It then gives the new project the documents and
        /// configuration of the project under projectId, and no reports. One SaveChanges writes
        /// both changes.
        /// </summary>
        public static void DuplicaProgetto(string projectId, Project project)
        {
            using (var session = Store.OpenSession(Options))
            {
                project.DataCreazione = DateTime.Now;
                project.DataUltimaModifica = DateTime.Now;
                Project ret = StoreNewProject(project, session);
                Project old = session.Load<Project>(projectId);
                // The new project reuses the old one's documents, which point to the same measure
                // ids, so both projects share the measures; RemoveProject keeps those that the
                // other project still lists.
                ret.Documents = old.Documents;
                ret.Reports = new List<Report>();
                ret.Config = old.Config;
                session.SaveChanges();
            }
        }

        public static IList<Project> GetAllProjects()
        {
            IList<Project> projects = new List<Project>();

            using (var session = Store.OpenSession(Options))
            {
                // Returns lightweight copies for listing: Documents is an empty list rather than
                // the stored documents, a null IsDemo becomes false, and a missing Module becomes
                // Modules.Ns5. Passing one of these copies to SaveProject would replace the stored
                // documents with that empty list.
                projects = session.Query<Project>().
                    Select(p => new Project()
                    {
                        Documents = new List<Document>(), Name = p.Name, Id = p.Id,
                        ParentProject = p.ParentProject, DataCreazione = p.DataCreazione, DataUltimaModifica = p.DataUltimaModifica, Descrizione = p.Descrizione, IsDemo = p.IsDemo == true, Module = p.Module == null? Modules.Ns5 : p.Module
                    }).ToList();
            }
            return projects;
        }

        //PUBLIC METHOD TO ADD NEW STATISTICAL ANALYSIS
        public static void InsertNewAnalisi(Object sessionObj, AnalisiStatistica analisi)
        {
            // Stores the analysis under its own Id in the caller's session; nothing reaches the
            // database until SaveChanges(object) is called. A null or non-session object is
            // ignored.
            try
            {
                if (sessionObj != null)
                {
                    if (sessionObj is IDocumentSession session)
                    {
                        session.Store(analisi, analisi.Id);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        //PUBLIC METHOD TO ADD NEW STATISTICAL TIME SERIES
        public static void InsertNewStatistica(Object sessionObj, string idAnalisi, string idStatistica, List<(double TimeStamp, double Value)> values)
        {
            // Appends one entry per pair to the series idStatistica of the document idAnalisi.
            // Timestamps are OLE Automation dates counted in days, so a fraction of 0.5 is noon.
            // An empty series name appends nothing, and the entries are written at the caller's
            // SaveChanges.
            try
            {
                if (sessionObj != null)
                {
                    if (sessionObj is IDocumentSession session)
                    {
                        if (!string.IsNullOrEmpty(idStatistica))
                        {
                            var serie = session.TimeSeriesFor(idAnalisi, idStatistica);
                            foreach ((double TimeStamp, double Value) value in values)
                            {
                                serie.Append(DateTime.FromOADate(value.TimeStamp), value.Value, null);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        //PUBLIC METHOD TO RETRIEVE EXISTING STATISTICAL ANALYSIS
        public static List<(double TimeStamp, double Value)> LoadStatistica(Object sessionObj, AnalisiStatistica analisi, string idStatistica)
        {
            List<(double TimeStamp, double Value)> ret = new List<(double TimeStamp, double Value)>();
            try
            {
                if (sessionObj != null)
                {
                    if (sessionObj is IDocumentSession session)
                    {
                        // Reads the whole series and converts each entry back to an OLE Automation
                        // date and its first value. A missing series, for which Get returns null,
                        // yields an empty list.
                        ret = session.TimeSeriesFor(analisi.Id, idStatistica).Get()?.Select(e => (e.Timestamp.ToOADate(), e.Value)).ToList() ?? ret;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return ret;
        }

        //PUBLIC METHOD TO REMOVE STATISTICAL ANALYSIS (AND RELATED TIME SERIES)
        public static void RemoveStatistica(Object sessionObj, AnalisiStatistica analisi, string idStatistica)
        {
            if (sessionObj != null)
            {
                if (sessionObj is IDocumentSession session)
                {
                    try
                    {
                        // The series is deleted only when Get finds entries; the deletion takes
                        // effect at the caller's SaveChanges.
                        var serie = session.TimeSeriesFor(analisi.Id, idStatistica);
                        if (serie.Get() != null)
                        {
                            serie.Delete();
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        //PUBLIC METHOD TO REMOVE STATISTICAL ANALYSIS (AND RELATED TIME SERIES)
        public static void RemoveAnalisi(Object sessionObj, string analisiId)
        {
            if (sessionObj != null)
            {
                if (sessionObj is IDocumentSession session)
                {
                    try
                    {
                        // Deletes the analysis document by id in the caller's session; the
                        // deletion is written at that session's SaveChanges.
                        session.Delete(analisiId);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        //PUBLIC METHOD TO SAVE CHANGES
        public static void SaveChanges(Object sessionObj)
        {
            if (sessionObj != null)
            {
                if (sessionObj is IDocumentSession session)
                {
                    try
                    {
                        // Commits everything queued in a session handed out by OpenSession; null
                        // and non-session objects are ignored.
                        session.SaveChanges();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        public static List<Bitmap> GetVistaScreenShot(Vista v, string projectId)
        {
            List<Bitmap> ret = new List<Bitmap>();
            using (var session = Store.OpenSession(Options))
            {
                var project = session.Load<Project>(projectId);
                {
                    // Every attachment of the project whose name begins with the view id becomes
                    // one bitmap, in the order the names are listed.
                    var names = session.Advanced.Attachments.GetNames(project);
                    foreach (var d in names)
                    {
                        if (d.Name.StartsWith(v.Id))
                        {
                            using (var attach = session.Advanced.Attachments.Get(project, d.Name))
                            {
                                if (attach != null)
                                {
                                    // Copied into a new bitmap, because Image.FromStream keeps
                                    // reading from its stream, which the using disposes.
                                    using (var img = Image.FromStream(attach.Stream))
                                        ret.Add(new Bitmap(img));
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }

        public static Bitmap GetReportScreenShot(string name, string projectId)
        {
            Bitmap ret = null;
            using (var session = Store.OpenSession(Options))
            {
                var project = session.Load<Project>(projectId);
                // Returns null when the project has no attachment with this exact name.
                using (var attach = session.Advanced.Attachments.Get(project, name))
                {
                    if (attach != null)
                    {
                        using (var img = Image.FromStream(attach.Stream))
                            ret = new Bitmap(img);
                    }
                }
            }
            return ret;
        }

        public static byte[] GetReportTable(string name, string projectId)
        {
            // Returns the raw table bytes, or an empty array when the project or the attachment is
            // missing.
            return GetAttachment(projectId, name);
        }

        /// <summary>
        /// Finds the earliest timestamp of a measure. The document's series names are listed, and
        /// the first name in that list is queried for the entries within its first second; the
        /// first of those timestamps is returned. The octave flag picks the collection the query
        /// runs on. DateTime.MinValue comes back when the id is empty, no document loads, the
        /// document has no series, or the query yields no entry.
        /// </summary>
        public static DateTime FirstTimeStamp(string docId, string nameSerie, bool octave = false)
        {
            DateTime ret = DateTime.MinValue;
            string coll = octave == true ? "OctavemeasureDocs" : "MeasureDocs";

            if (!string.IsNullOrEmpty(docId))
            {
                using (var session = Store.OpenSession(Options))
                {
                    var doc = session.Load<Document>(docId);
                    if (doc != null)
                    {
                        var x = session.Advanced.GetTimeSeriesFor(doc);
                        if (x?.Count > 0)
                        {
                            var results = session.Advanced.RawQuery<TimeSeriesRawResult>($@"
								from {coll} where  id()==$docId
								select timeseries(
									from $nameSerie
									first 1 seconds)")
                                .AddParameter("docId", docId)
                                .AddParameter("nameSerie", x[0])
                                .ToList();

                            if ((results != null) && (results.Count() > 0))
                            {
                                var res = results.First();
                                if ((res != null) && (res.Results?.Count() > 0))
                                {
                                    ret = results.First().Results[0].Timestamp;
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Mirror of FirstTimeStamp: the last series name in the document's list is queried for its
        /// final second, and the last entry's timestamp is returned, or DateTime.MinValue when
        /// nothing is found.
        /// </summary>
        public static DateTime LastTimeStamp(string docId, string nameSerie, bool octave = false)
        {
            DateTime ret = DateTime.MinValue;
            string coll = octave == true ? "OctavemeasureDocs" : "MeasureDocs";

            if (!string.IsNullOrEmpty(docId))
            {
                using (var session = Store.OpenSession(Options))
                {
                    var doc = session.Load<Document>(docId);
                    if (doc != null)
                    {
                        var x = session.Advanced.GetTimeSeriesFor(doc);
                        if (x?.Count > 0)
                        {
                            var results = session.Advanced.RawQuery<TimeSeriesRawResult>($@"
									from {coll} where  id()==$docId
									select timeseries(
										from $nameSerie
										last 1 seconds)")
                                .AddParameter("docId", docId)
                                .AddParameter("nameSerie", x[x.Count - 1])
                                .ToList();

                            if ((results != null) && (results.Count() > 0))
                            {
                                var res = results.First();
                                if ((res != null) && (res.Results?.Count() > 0))
                                {
                                    ret = results.First().Results.Last().Timestamp;
                                }
                            }
                        }
                    }
                }
            }


            return ret;
        }

        /// <summary>
        /// Builds the base name "parameter period" and a per-name counter kept in _countParameters
        /// across calls. The first request for LAeq 125 gets an empty suffix and stores 0, the
        /// second gets ' 1', the third ' 2'. The returned items are that base name, the suffix, and
        /// an id prefix such as Mis1/LAeq 125/, or LAeq 125/ without a document name. RavenDB
        /// completes an id ending in a slash with a unique suffix when the entity is stored.
        /// </summary>
        public static (string freqName, string ponderation, string nameDoc) GetMeasureId(string parameter, string ponderation, double period, string nameDoc)
        {
            string id = $"{parameter} {period}";
            string numeroSerie = "";
            if (_countParameters.ContainsKey(id))
            {
                numeroSerie = " " + (++_countParameters[id]).ToString();
            }
            else
            {
                _countParameters[id] = 0;
            }

            string idDoc = string.IsNullOrEmpty(nameDoc) ? $"{id}/" : $"{nameDoc}/{id}/";
            return (id, numeroSerie, idDoc);
        }

        /// <summary>
        /// Converts index by index; the value arrays are shared with the TimeHistory, not copied.
        /// </summary>
        public static Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] TimeSeriesByTimeHistory(TimeHistory th)
        {
            Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[] ret = new Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry[th.Count];
            for (int i = 0; i < th.Count; i++)
            {
                ret[i] = new Raven.Client.Documents.Session.TimeSeries.TimeSeriesEntry { Timestamp = th.Timestamps[i], Values = th.Values[i] };
            }
            return ret;
        }

        /// <summary>
        /// Same as GetReportScreenShot: returns null when the attachment is missing.
        /// </summary>
        public static Bitmap LoadBitmap(string name, string projectId)
        {
            return TimeSerie.GetReportScreenShot(name, projectId);
        }

        public static void AddOctave(Dl5 dl5, string name, Document doc, List<(MeasureDoc md, string oldMeasureId, List<(DateTime, double?[])> values)> mds, IDocumentSession session)
        {
            // For each octave configuration, the rows whose data hold its measure id are picked
            // and their Unix timestamps converted. InsertNewOctave then stores an OctaveMeasureDoc
            // and adds its reference to the document. The stored entity, its original id and its
            // rows are queued in mds, so that PopulateDb writes the series after the document is
            // inserted. Nothing happens unless both the configuration and the values are present.
            BaseLogged.log.Debug("Begin");
            if (dl5.octaveMeasures?.config != null && dl5.octaveMeasures.values != null)
            {
                foreach (var tom in dl5.octaveMeasures.config)
                {
                    var octaveValues = dl5.octaveMeasures.values.Where(v => v.data.ContainsKey(tom.measureId)).Select(
                        v => (v.timestamp.UnixTimeStampToDateTime(),
                               v.data[tom.measureId])
                               )?.ToList();
                    var md = InsertNewOctave(session, doc.octaveMeasures, tom, tom.measureId, octaveValues, name, dl5);
                    mds.Add(md);
                    OctaveMeasureDoc om = md.md as OctaveMeasureDoc;
                    // InsertNewOctave returns a null entity when no row carries the measure. Such
                    // entries still go into mds, where PopulateDb skips them.
                    if (om != null)
                    {
                        doc.OctaveMeasuresDoc.Add(om);
                    }
                }
            }
            BaseLogged.log.Debug("End");
        }

        public static void AddThirdOctave(Dl5 dl5, string name, Document doc, List<(MeasureDoc md, string oldMeasureId, List<(DateTime, double?[])> values)> mds, IDocumentSession session)
        {
            // Same flow as AddOctave for third-octave spectra, with the third flag set; rows
            // without data are skipped one by one.
            BaseLogged.log.Debug("Begin");
            if (dl5.thirdOctaveMeasures?.config != null)
            {
                foreach (var tom in dl5.thirdOctaveMeasures.config)
                {
                    var octaveValues = dl5.thirdOctaveMeasures.values.Where(v => v?.data != null && v.data.ContainsKey(tom.measureId)).Select(
                        v => (v.timestamp.UnixTimeStampToDateTime(),
                               v.data[tom.measureId])
                               )?.ToList();
                    var md = InsertNewOctave(session, doc.thirdOctaveMeasures, tom, tom.measureId, octaveValues, name, dl5, true);
                    mds.Add(md);
                    OctaveMeasureDoc om = md.md as OctaveMeasureDoc;
                    if (om != null)
                    {
                        doc.ThirdOctaveMeasuresDoc.Add(om);
                    }
                }
            }
            BaseLogged.log.Debug("End");
        }

        public static void AddFFT(Dl5 dl5, string name, Document doc, List<(MeasureDoc md, string oldMeasureId, List<(DateTime, double?[])> values)> mds, IDocumentSession session)
        {
            // FFT configurations are reshaped before storing. band_number takes the number of band
            // labels, band_step is parsed from the first label with the invariant culture, both
            // type fields become GENERIC, and the labels are dropped, so InsertNewOctave parses no
            // bands. Labels 2.5, 5 and 7.5 give band_number 3 and band_step 2.5. GENERIC makes
            // PopulateDb store the rows as a binary attachment instead of time series.
            if (dl5.FFTMeasures?.config != null)
            {
                foreach (var fft in dl5.FFTMeasures.config)
                {
                    var fftValues = dl5.FFTMeasures.values.Where(v => v?.data != null && v.data.ContainsKey(fft.measureId)).Select(
                        v => (v.timestamp.UnixTimeStampToDateTime(),
                               v.data[fft.measureId])
                               )?.ToList();
                    fft.band_number = fft.bands.Length;
                    if (fft.bands.Length > 0)
                    {
                        fft.band_step = Convert.ToDouble(fft.bands[0], CultureInfo.InvariantCulture);
                    }
                    fft.spectreType = SpectreType.GENERIC.ToString();
                    fft.type = SpectreType.GENERIC.ToString();
                    fft.bands = new string[0];
                    var md = InsertNewOctave(session, doc.FFTMeasures, fft, fft.measureId, fftValues, name, dl5, true);
                    mds.Add(md);
                    OctaveMeasureDoc om = md.md as OctaveMeasureDoc;
                    if (om != null)
                    {
                        doc.FFTMeasuresDoc.Add(om);
                    }
                }
            }
        }

        /// <summary>
        /// Calcola la durata del periodo di integrazione delle misure.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="docId"></param>
        /// <param name="nameSerie"></param>
        /// <returns></returns>
        public static TimeSpan GetPeriodo(IDocumentSession session, string docId, string nameSerie, string collection)
        {
            // The period is the gap between the first two entries found in the series' first
            // second; entries at .000 and .125 give 125 ms. TimeSpan.Zero comes back when an
            // argument is empty, when nothing matches, or when the first second holds fewer than
            // two entries, as with periods longer than a second.
            TimeSpan ret = TimeSpan.Zero;

            if (!string.IsNullOrEmpty(docId) && !string.IsNullOrEmpty(nameSerie))
            {
                var x = session.Advanced.RawQuery<TimeSeriesRawResult>($@"
						from {collection} where  id()==$docId
						select timeseries(
							from $nameSerie
							first 1 seconds)")
                    .AddParameter("docId", docId)
                    .AddParameter("nameSerie", nameSerie)
                    .ToList();
                if (x != null && x.Count() > 0)
                {
                    var res = x.First();
                    if ((res != null) && (res.Results?.Count() > 1))
                    {
                        ret = x.First().Results[1].Timestamp - x.First().Results[0].Timestamp;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// The entity is loaded as a Project only to address its attachments. The attachment stream
        /// is copied into memory through GetMemoryStream and returned as bytes. An empty array, not
        /// null, comes back when the entity or the attachment is missing.
        /// </summary>
        public static byte[] GetAttachment(string projectId, string id)
        {
            byte[] ret = new byte[0];
            using (var session = Store.OpenSession(Options))
            {
                {
                    var project = session.Load<Project>(projectId);
                    if (project != null)
                    {
                        using (var attachment = session.Advanced.Attachments.Get(project, id))
                        {
                            if (attachment != null)
                            {
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    attachment.Stream.GetMemoryStream(ms);
                                    ret = ms.ToArray();
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the attachment's stream object itself rather than a copy, or null when no entity
        /// loads under projectId.
        /// </summary>
        public static Stream GetAttachmentStream(string projectId, string id)
        {
            Stream ret = null;
            using (var session = Store.OpenSession(Options))
            {
                {
                    var project = session.Load<Project>(projectId);
                    if (project != null)
                    {
                        var attachment = session.Advanced.Attachments.Get(project, id);
                        {
                            ret = attachment.Stream;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes every attachment of the project into folder through SaveAttachment, which adds
        /// each written path to files under the key projectId_name. files.Add throws for a key that
        /// is already present, so a reused dictionary must not already hold these keys.
        /// </summary>
        public static void DownloadAllAttachment(string projectId, string folder, Dictionary<string, string> files)
        {
            using (var session = Store.OpenSession(Options))
            {
                {
                    var project = session.Load<Project>(projectId);
                    if (project != null)
                    {
                        var names = session.Advanced.Attachments.GetNames(project);
                        names.ToList().ForEach((Raven.Client.Documents.Operations.Attachments.AttachmentName a) =>
                        {
                            using (var attachment = session.Advanced.Attachments.Get(project, a.Name))
                            {
                                if (attachment != null)
                                {
                                    SaveAttachment(projectId, folder, files, a.Name, attachment.Stream);
                                }
                            }
                        });
                    }
                }
            }
        }

        public static void SaveAttachment(string projectId, string folder, Dictionary<string, string> files, string name, Stream attach)
        {
            // The stream is buffered in full before the bytes overload writes it.
            using (var ms = new MemoryStream())
            {
                attach.GetMemoryStream(ms);
                SaveAttachment(projectId, folder, files, name, ms.ToArray());
            }
        }

        public static void SaveAttachment(string projectId, string folder, Dictionary<string, string> files, string name, byte[] buffer)
        {
            // A name containing wav in any case gets .wav appended, so src[0][wav] becomes
            // src[0][wav].wav. Facility then makes the name Windows-compatible before it is joined
            // to folder, and an existing file with that name is overwritten.
            string dest = Path.Combine(folder, Facility.GetWindowsCompatiblePath(name.ToLower().Contains("wav") ? name + ".wav" : name));
            File.WriteAllBytes(dest, buffer);
            files.Add(GetDownloadedAttahmentId(projectId, name), dest);
        }

        public static string GetDownloadedAttahmentId(string projectId, string name)
        {
            // Key used in the files map; project P and attachment A give P_A.
            return projectId + "_" + name;
        }

        public static void CloneTimeSerie(string docId, string nameSerie, string newName, TimeSpan offset, bool octave)
        {
            using (var session = Store.OpenSession(Options))
            {
                // Reads every stored series of the document, joined into full rows, through its
                // own sessions. The copies are queued in this session and written by the single
                // SaveChanges at the end.
                var ts = GetAllByDocId5(docId, nameSerie, null, null, "", -1, null, octave);

                if (ts == null)
                {
                    return;
                }

                var m = session.Load<MeasureDoc>(docId);
                var list = session.Advanced.GetTimeSeriesFor(m);
                for (int i = 0; i < list.Count; i++)
                {
                    // Prefix match: a series called "LA" also matches "LAeq[0]"; the destination
                    // name is newName with the loop index i.
                    if (list[i].StartsWith(nameSerie))
                    {
                        var dest = session.TimeSeriesFor(docId, GetTimeSerieName(newName, i));
                        if (dest != null)
                        {
                            // Cloning into the same name deletes the series first, so the appended
                            // values replace it.
                            if (nameSerie == newName)
                            {
                                dest.Delete();
                            }

                            if (ts?.Length > 0)
                            {
                                // Each matching part gets the columns it would hold in the split
                                // layout: with 40 values per row, i = 1 takes columns 32 to 39.
                                // The range ends at the row width of the first entry.
                                Range r = new Range(i * TimeSerie.MAX_VALUES, Math.Min(ts[0].Values.Length, (i + 1) * TimeSerie.MAX_VALUES));
                                for (int j = 0; j < ts.Length; j++)
                                {
                                    if ((ts[j].Values != null) && (ts[j].Values.Length > 0))
                                    {
                                        var values = ts[j].Values.Take(r);
                                        dest.Append(ts[j].Timestamp + offset, values);
                                    }
                                    else
                                    {
                                        // Rows without a value array are appended as their single
                                        // Value.
                                        dest.Append(ts[j].Timestamp + offset, ts[j].Value);
                                    }
                                }
                            }
                        }
                    }
                }
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Shifts a project's marker intervals by an offset given as hh:mm:ss with an optional
        /// leading minus. -01:30:00 is parsed without the sign and with AssumeNegative, giving
        /// minus an hour and a half, and a null offset gives no shift. The project is loaded as raw
        /// JSON, so the edit works on its Markers token without going through the Project class.
        /// </summary>
        public static void MarkerOffset(string projectId, string offset, string markerId = null)
        {
            var style = offset?.StartsWith('-') == true ? TimeSpanStyles.AssumeNegative : TimeSpanStyles.None;
            var os = offset?.StartsWith('-') == true ? offset[1..] : offset;
            var delta = offset == null ? TimeSpan.Zero : TimeSpan.ParseExact(os, @"hh\:mm\:ss", CultureInfo.CurrentCulture, style);

            using (var session = Store.OpenSession(Options))
            {
                var myproject = session.Load<object>(projectId);
                var markers = (myproject as Newtonsoft.Json.Linq.JObject)?.SelectToken("Markers");

                if (markers != null)
                {
                    foreach (var marker in markers)
                    {
                        var markId = marker.SelectToken("Id");
                        // With a markerId, only the marker whose Id matches is shifted; without
                        // one, every marker is.
                        if (markerId != null)
                        {
                            if (markerId != (markId != null ? markId.Value<string>() : null))
                            {
                                continue;
                            }
                        }
                        var intervalli = marker?.SelectToken("Intervalli");
                        if (intervalli != null)
                        {
                            foreach (var intervallo in intervalli)
                            {
                                var start = intervallo[@"Start"]?.Value<DateTime>();
                                var end = intervallo[@"End"]?.Value<DateTime>();
                                // Intervals lacking Start or End are left unchanged. Start and End
                                // move by the same delta, so each interval keeps its length.
                                if ((start.HasValue && end.HasValue))
                                {
                                    intervallo[@"Start"] = start + delta;
                                    intervallo[@"End"] = end + delta;
                                }
                            }
                        }
                    }
                }
                // The edited JSON is written by this SaveChanges.
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Points DocumentStoreHolder at the given url before anything else, so the url stays set
        /// even when creating the store or running the query fails. At most 50 database names are
        /// read, and any error is logged and yields an empty list.
        /// </summary>
        public static List<string> GetDbNames(string url, string certificate)
        {
            BaseLogged.log.Debug("Begin");
            List<string> ret = new List<string>();

            try
            {
                DocumentStoreHolder.Url = url;
                var store = (DocumentStoreHolder.CreateStore(url, certificate));
                var op = new GetDatabaseNamesOperation(0, 50);
                ret = store.Maintenance.Server.Send(op).ToList();
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error(ex);
            }
            BaseLogged.log.Debug("End");
            return ret;
        }

        public static bool ProjectExists(string projectName)
        {
            using (var session = Store.OpenSession(Options))
            {
                // Compares names with plain equality, unlike the case-insensitive lookup in
                // CreateProject.
                return session.Query<Project>().Any(p => p.Name == projectName);
            }
        }

        /// <summary>
        /// Deletes a measure by id, trying it as a MeasureDoc first and as an OctaveMeasureDoc only
        /// when that load returns null. Session ownership follows SaveProject: with a caller's
        /// session the deletion waits for its SaveChanges; otherwise a session is opened, saved and
        /// disposed here.
        /// </summary>
        public static void RemoveMeasurment(string id, Object sessionObj = null)
        {
            BaseLogged.log.Debug("Begin");
            IDocumentSession session = null;
            try
            {
                if (sessionObj is IDocumentSession)
                {
                    session = sessionObj as IDocumentSession;
                }
                else
                {
                    session = Store.OpenSession(Options);
                }
                if (session != null)
                {
                    var m = session.Load<MeasureDoc>(id);
                    if (m != null)
                    {
                        session.Delete(m);
                    }
                    if (m == null)
                    {
                        var om = session.Load<OctaveMeasureDoc>(id);
                        if (om != null)
                        {
                            session.Delete(om);
                        }
                    }
                    if (sessionObj == null)
                    {
                        session.SaveChanges();
                    }
                }
            }
            catch (Exception e)
            {
                BaseLogged.log.Error(e);
                throw;
            }
            finally
            {
                if ((sessionObj == null) && (session != null))
                {
                    CloseSession(session);
                }
            }
        }

        public static void RemoveAllegato(string projectId, string name)
        {
            BaseLogged.log.Debug("Begin");
            using (var session = Store.OpenSession(Options))
            {
                var prj = session.Load<Project>(projectId);
                // Nothing happens when the project is missing; otherwise the attachment deletion
                // is saved at once.
                if (prj != null)
                {
                    session.Advanced.Attachments.Delete(prj, name);
                    session.SaveChanges();
                }
            }
            BaseLogged.log.Debug("End");
        }

        public static Dictionary<string, T> LoadMisure<T>(List<MeasureRef> single)
        {
            Dictionary<string, T> ret = new Dictionary<string, T>();
            using (var session = Store.OpenSession(Options))
            {
                // Loads all referenced ids in one request. The dictionary is keyed by id and holds
                // null for ids with no document, and the entities are untracked once the session
                // closes.
                ret = session.Load<T>(single.Select(s => s.Id).ToArray());
            }
            return ret;
        }

        public static void AddAllegato(string projectId, string name, string fileName)
        {
            BaseLogged.log.Debug("Begin");
            // The whole file is read and stored as a project attachment named name with the
            // audio/wav MIME type, whatever the file holds.
            byte[] buffer = File.ReadAllBytes(fileName);
            SaveFile(projectId, name, buffer, "audio/wav");
            BaseLogged.log.Debug("End");
        }
    }
}
#pragma warning restore SYSLIB0011 // Type or member is obsolete
