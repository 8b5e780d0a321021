/*
 * Keeps a project's report tables and chart screenshots as attachments on the project document,
 * and moves projects and measurements in and out of the database. Table and screenshot attachments
 * are told apart by "_T_" and "_G_" in their names; the Remove methods delete any such attachment
 * that no report still references, before the store methods write the current ones. Export writes
 * an entity as JSON, with its attachments or time series as sibling files that share the same
 * file-name stem. Import reads those files back: measures must come first, so their old-to-new ids
 * in nuoviId can be rewritten into the project JSON. Files found for each entity are gathered in
 * tsFiles for ImportTimeSerie.
 */
using MiriLia.NsUtility;
using Newtonsoft.Json;
using Raven.Client.Documents;
using Raven.Client.Documents.Operations.Attachments;
using Raven.Client.Documents.Queries;
using Raven.Client.Documents.Queries.TimeSeries;
using Raven.Client.Documents.Session;
using Raven.Client.Documents.Session.TimeSeries;
using Raven.Client.Exceptions.Documents;
using Sparrow.Json;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MiriLia.NsModules.Db
{
    public partial class TimeSerie : SessionBase
    {
        /// <summary>
        /// Deletes each "_T_" attachment whose name matches no table in any report source. The name
        /// can match a Tabelle name, either Excel name of an LAeqTR entry, or the AttachId of a
        /// PeriodiMaggiorRumore or Lden entry. Deletes are queued in the session and only take
        /// effect at SaveChanges.
        /// </summary>
        private static void RemoveDeletedTables(string projectId)
        {
            using (var session = Store.OpenSession(Options))
            {
                var p = session.Load<Project>(projectId);
                var attachNames = session.Advanced.Attachments.GetNames(p)
                                         .Where(an => an.Name.Contains("_T_"))
                                         .Select(an => an.Name);
                // frc stays null only when all four lists of every source in every report lack the
                // name; each break stops the search at the first hit.
                foreach (string name in attachNames)
                {
                    IReportComponent? frc = null;
                    foreach (var r in p.Reports)
                    {
                        foreach (ReportSorgente rs in r.ReportSorgenti)
                        {
                            frc = rs.Tabelle.FirstOrDefault(g => g.Name == name);

                            if (frc != null)
                                break;

                            frc = rs.LAeqTR.FirstOrDefault(l => l.Internal?.ExcelEventiName == name
                                                              || l.Internal?.ExcelLaeqTrName == name);

                            if (frc != null)
                                break;

                            frc = rs.PeriodiMaggiorRumore.FirstOrDefault(p => p.AttachId == name);

                            if (frc != null)
                                break;

                            frc = rs.Lden.FirstOrDefault(p => p.AttachId == name);

                            if (frc != null)
                                break;
                        }

                        if (frc != null)
                            break;
                    }

                    if (frc == null)
                    {
                        session.Advanced.Attachments.Delete(p, name);
                    }
                }

                session.SaveChanges();
            }
        }

        /// <summary>
        /// Writes the current table files of one report source, each through SaveFile in its own
        /// session, which overwrites any attachment of the same name.
        /// </summary>
        private static void StoreTables(string projectId, ReportSorgente s)
        {
            foreach (ReportTabella tab in s.Tabelle)
            {
                if (tab.ObjExcel?.Length > 0)
                {
                    SaveFile(projectId, tab.Name, tab.ObjExcel);
                }
            }

            foreach (ReportLAeqTR tr in s.LAeqTR)
            {
                // Both LAeqTR files are saved together, but only when the events workbook has
                // content; the LAeqTR workbook alone does not trigger a save.
                if (tr.Internal?.ExcelEventi?.Length > 0)
                {
                    SaveFile(projectId, tr.Internal.ExcelLaeqTrName, tr.Internal.ExcelLaeqTr);
                    SaveFile(projectId, tr.Internal.ExcelEventiName, tr.Internal.ExcelEventi);
                }
            }

            foreach (ReportPeriodoMaggiorRumore? mr in s.PeriodiMaggiorRumore)
            {
                SaveTabella(projectId, mr);
            }

            foreach (ReportLden lden in s.Lden)
            {
                SaveTabella(projectId, lden);
            }
        }

        /// <summary>
        /// Shared by PeriodiMaggiorRumore and Lden entries; entries with an empty or null Tabella
        /// are skipped, so any earlier attachment under that AttachId is left in place.
        /// </summary>
        private static void SaveTabella(string projectId, ReportExcelTable p)
        {
            if (p.Tabella?.Length > 0)
            {
                SaveFile(projectId, p.AttachId, p.Tabella);
            }
        }

        /// <summary>
        /// Removes the stored attachment of each table that has content, by table name. A failing
        /// delete is swallowed, so the other deletes still run and are committed by SaveChanges.
        /// </summary>
        private static void DeleteTables(string projectId, ReportSorgente s)
        {
            using (var session = Store.OpenSession(Options))
            {
                foreach (ReportTabella tab in s.Tabelle)
                {
                    if (tab.ObjExcel?.Length > 0)
                    {
                        try
                        {
                            session.Advanced.Attachments.Delete(projectId, tab.Name);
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
        /// Stores a byte array as a project attachment and commits it at once. mimeType defaults to
        /// the xlsx spreadsheet type, which the table callers rely on.
        /// </summary>
        private static void SaveFile(string projectId, string name, byte[] obj, string? mimeType = null)
        {
            log.Debug("Begin");
            if (mimeType == null)
                mimeType = @"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

            using (var stream = new MemoryStream(obj))
                using (var session = Store.OpenSession(Options))
                {
                    // The stream is seeked back to the start before storing, so that the whole
                    // buffer is read from position 0.
                    stream.Seek(0, SeekOrigin.Begin);

                    session.Advanced.Attachments.Store(projectId, name, stream, mimeType);
                    session.SaveChanges();
                }
            log.Debug("End");
        }

        /// <summary>
        /// The order matters. Orphaned screenshots are removed first. Then each source's
        /// screenshots are deleted and written again, because SaveBitmap does not overwrite an
        /// attachment that already exists.
        /// </summary>
        private static void SetScreenShots(string projectId, List<Report> reports)
        {
            RemoveDeletedScreenshots(projectId);

            foreach (Report rep in reports)
            {
                foreach (ReportSorgente rs in rep.ReportSorgenti)
                {
                    DeleteGrafici(projectId, rs);
                    StoreGrafici(projectId, rs);
                }
            }
        }

        /// <summary>
        /// Same scan as RemoveDeletedTables, for "_G_" attachments: one is kept only if some chart
        /// in some report source has exactly that name.
        /// </summary>
        private static void RemoveDeletedScreenshots(string projectId)
        {
            using (var session = Store.OpenSession(Options))
            {
                var p = session.Load<Project>(projectId);
                var attachNames = session.Advanced.Attachments.GetNames(p)
                                         .Where(an => an.Name.Contains("_G_"))
                                         .Select(an => an.Name);
                foreach (var name in attachNames)
                {
                    ReportGrafico? frc = null;
                    foreach (var r in p.Reports)
                    {
                        foreach (var rs in r.ReportSorgenti)
                        {
                            frc = rs.Grafici.FirstOrDefault(g => g.Name == name);

                            if (frc != null)
                                break;
                        }

                        if (frc != null)
                            break;
                    }

                    if (frc == null)
                    {
                        session.Advanced.Attachments.Delete(p, name);
                    }
                }

                session.SaveChanges();
            }
        }

        /// <summary>
        /// Charts with no ScreenShot bitmap are skipped. Passing -1 as the index keeps the
        /// attachment name equal to the chart name, so it matches what RemoveDeletedScreenshots
        /// looks for. The returned name is not needed here.
        /// </summary>
        private static void StoreGrafici(string projectId, ReportSorgente s)
        {
            foreach (var grafico in s.Grafici)
            {
                var bmp = grafico.ScreenShot;
                if (bmp != null)
                {
                    _ = SaveBitmap(projectId, grafico.Name, -1, bmp);
                }
            }
        }

        /// <summary>
        /// Deletes the attachment of each chart that currently has a screenshot, ignoring failures,
        /// so that StoreGrafici can store the new bitmap under the same name.
        /// </summary>
        private static void DeleteGrafici(string projectId, ReportSorgente s)
        {
            using (var session = Store.OpenSession(Options))
            {
                foreach (var grafico in s.Grafici)
                {
                    if (grafico.ScreenShot != null)
                    {
                        try
                        {
                            session.Advanced.Attachments.Delete(projectId, grafico.Name);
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
        /// Encodes the bitmap as BMP and stores it under id, or under id + "_" + i when i is not
        /// -1. For example, id "X_G_1" with i 2 gives "X_G_1_2". Returns that name.
        /// </summary>
        private static string SaveBitmap(string projectId, string id, int i, Bitmap bmp)
        {
            string ret = string.Empty;

            using (var stream = new MemoryStream())
            {
                bmp.Save(stream, ImageFormat.Bmp);
                stream.Seek(0, SeekOrigin.Begin);

                ret = id + $"{(i != -1 ? $"_{i}" : "")}";

                using (var session = Store.OpenSession(Options))
                {
                    // When an attachment named id already exists, nothing is stored and the name
                    // is still returned. With i = -1 the stored name equals id, so an existing
                    // screenshot is kept unless it was deleted first.
                    var existing = session.Advanced.Attachments.Get(projectId, id);
                    existing?.Dispose();
                    if (existing == null)
                    {
                        session.Advanced.Attachments.Store(projectId, ret, stream, "image/bmp");
                        session.SaveChanges();
                    }
                }
            }

            return ret;
        }

        private static string ExportMisura(MeasureRef m, string projectName, string collection)
        {
            // The dump goes to the Downloads folder under the user profile, named
            // projectName_measureName; ExportEntity adds the ".ravendbdump" extension.
            return ExportEntity(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads", projectName + "_" + m.Name), m.Id, collection, "TimeSeries");
        }

        private static void ExportMisura2<T>(MeasureRef m, string tipo, string projectName, string rootFolder, bool octave = false)
        {
            // The file name joins type, id, project and measure names; '/' in the id becomes '#'
            // so it is valid in a path, e.g. id "Doc/1" gives "tipo_Doc#1_...".
            var filename = Path.Combine(rootFolder, $"{tipo}_{m.Id.Replace('/', '#')}_{projectName}_{m.Name}.json");

            ExportEntity2<T>(filename, m.Id, octave);
        }

        /// <summary>
        /// Asks the server's smuggler export endpoint, through curl, for a dump that holds only the
        /// document with this id. The transform script throws 'skip' for every other document.
        /// Returns curl's standard error text; the exit code is not checked.
        /// </summary>
        private static string ExportEntity(string path, string id, string collection, string operationType)
        {
            // The id is written into the script as a single-quoted JSON string literal, so quotes
            // inside it are escaped.
            var transformScript = "var id = this['@metadata']['@id'];\r\nif (id !== " + Newtonsoft.Json.JsonConvert.ToString(id, '\'') + ")\r\n    throw 'skip';";
            var downloadOptions = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { collection, new[] { "Projects" } },
                { "IncludeExpired", true },
                { "IncludeArtificial", true },
                { "TransformScript", transformScript },
                { "RemoveAnalyzers", false },
                { "OperateOnTypes", "DatabaseRecord,Documents,Conflicts,Indexes," + operationType },
                { "MaxStepsForTransformScript", 10000 }
            });
            string stderr = "";

            using (Process process = new())
            {
                ProcessStartInfo psi = new("curl.exe ");
                psi.ArgumentList.Add("-o");
                psi.ArgumentList.Add(path + ".ravendbdump");
                psi.ArgumentList.Add("--data");
                psi.ArgumentList.Add("DownloadOptions=" + downloadOptions);
                psi.ArgumentList.Add(DocumentStoreHolder.Url + "databases/" + DocumentStoreHolder.DbName + "/smuggler/export");
                psi.UseShellExecute = false;
                psi.RedirectStandardError = true;
                process.StartInfo = psi;
                process.Start();
                // Reading standard error to the end blocks until curl closes it, which in practice
                // waits for the download to finish.
                stderr = process.StandardError.ReadToEnd();
            }

            return stderr;
        }

        /// <summary>
        /// Loads the entity, writes its dependents beside the file, then writes the entity itself
        /// as JSON to path. Projects get their attachments; any other type gets its time series.
        /// </summary>
        private static void ExportEntity2<T>(string path, string id, bool octave)
        {
            using (IDocumentSession session = Store.OpenSession(Options))
            {
                T? entity = session.Load<T>(id);

                if (entity is Project p)
                {
                    ExportAttachments(path, id, p, session);
                }
                else
                {
                    ExportTimeSeries(path, id, session, entity, octave);
                }

                File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            }
        }

        /// <summary>
        /// Writes each named time series of the entity to "&lt;stem&gt;_&lt;name&gt;.ts.json" in
        /// the same folder. ImportEntity2 looks for this pattern to find them again.
        /// </summary>
        private static void ExportTimeSeries<T>(string path, string id, IDocumentSession session, T entity, bool octave)
        {
            var serieNames = session.Advanced.GetTimeSeriesFor(entity);

            foreach (var name in serieNames)
            {
                // The third argument is 0 and octave is passed through unchanged.
                TimeHistory timeH = GetTimeHistoryByDocId4(id,
                                                           name,
                                                           0,
                                                           octave);

                string dirPath = System.IO.Path.GetDirectoryName(path);
                string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
                File.WriteAllText(System.IO.Path.Combine(dirPath, fileName + '_' + name + ".ts.json"),
                                  Newtonsoft.Json.JsonConvert.SerializeObject(timeH));
            }
        }

        /// <summary>
        /// Writes every attachment of the project next to the JSON file. The file name is the
        /// escaped attachment name plus an extension chosen from its content type, which
        /// ImportAttachment reverses.
        /// </summary>
        private static void ExportAttachments(string path, string id, Project p, IDocumentSession session)
        {
            IEnumerable<AttachmentName> attachNames = session.Advanced.Attachments.GetNames(p);

            foreach (AttachmentName attach in attachNames)
            {
                using (var attachment = session.Advanced.Attachments.Get(p, attach.Name))
                {
                    // This buffer is replaced by ms.ToArray() below; the content is copied through
                    // a MemoryStream before writing.
                    byte[] att = new byte[attach.Size];

                    string dirPath = System.IO.Path.GetDirectoryName(path);
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
                    string ext = attach.ContentType.GetExtensionByMime();
                    fileName = attach.Name.EscapeFileName();
                    string fileNamePath = System.IO.Path.Combine(dirPath, fileName + '.' + ext);

                    using (MemoryStream ms = new MemoryStream())
                    {
                        attachment.Stream.GetMemoryStream(ms);
                        att = ms.ToArray();

                        File.WriteAllBytes(fileNamePath, att);
                    }
                }
            }
        }

        /// <summary>
        /// Uploads a dump file, through curl, as a multipart form to the server's smuggler import
        /// endpoint. The import covers documents, attachments, time series and the other listed
        /// types, but no database record settings. Returns curl's standard error text.
        /// </summary>
        private static string ImportEntity(string path)
        {
            // Curl Import
            var importOptions = "importOptions={\"IncludeExpired\":true,\"IncludeArtificial\":false,\"RemoveAnalyzers\":false,\"OperateOnTypes\":\"DatabaseRecord,Documents,Conflicts,Indexes,RevisionDocuments,Identities,CompareExchange,CounterGroups,Attachments,TimeSeries,Subscriptions,Tombstones,CompareExchangeTombstones\",\"OperateOnDatabaseRecordTypes\":\"None\"}";
            string stderr = "";

            using (Process process = new())
            {
                // StartInfo
                ProcessStartInfo psi = new("curl.exe ");
                psi.ArgumentList.Add("-F");
                psi.ArgumentList.Add(importOptions);
                psi.ArgumentList.Add("-F");
                psi.ArgumentList.Add($"file=@{path}");
                psi.ArgumentList.Add(DocumentStoreHolder.Url + "databases/" + DocumentStoreHolder.DbName + "/smuggler/import");
                psi.UseShellExecute = false;
                psi.RedirectStandardError = true;
                process.StartInfo = psi;

                // Start
                process.Start();
                stderr = process.StandardError.ReadToEnd();
            }

            return stderr;
        }

        /// <summary>
        /// Reads one exported JSON file and stores the entity under a new id in the session. New
        /// ids are recorded in nuoviId, keyed by the old id, and the entity's time series files are
        /// added to tsFiles. Any exception, such as a duplicate key in either dictionary, is
        /// logged, and whatever retVal holds at that point is returned.
        /// </summary>
        private static T? ImportEntity2<T>(string path,
                                           Dictionary<string, object> nuoviId,
                                           Dictionary<string, (object, string)> tsFiles,
                                           IDocumentSession session)
        {
            log.Debug("Begin");
            T? retVal = default;
            try
            {
                string json = File.ReadAllText(path);
                retVal = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);

                (string cameraName, string tableName, string? id) info = (string.Empty, string.Empty, string.Empty);
                // For a project, each old measure id in the raw JSON is replaced by the id of the
                // matching imported MeasureDoc, and then the JSON is parsed again. So measures
                // must be imported before their project. The new project id comes from the first
                // parse.
                if (retVal is Project p)
                {
                    foreach (var oldId in nuoviId.Keys)
                    {
                        if (nuoviId[oldId] is MeasureDoc md)
                        {
                            json = json.Replace(oldId, md.Id);
                        }
                    }

                    retVal = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
                    info.id = GetProjectId(p);
                }

                if (retVal != null)
                {
                    if (retVal is OctaveMeasureDoc octave)
                    {
                        // An octave id without '/' gives an empty docName. The old id is recorded
                        // so that a later project import can map it.
                        if (!string.IsNullOrEmpty(octave.Id))
                        {
                            string id_ = octave.Id;
                            int idx = octave.Id.IndexOf('/');
                            string docName = idx >= 0 ? octave.Id.Substring(0, idx) : string.Empty;
                            info = GetOctaveId(octave, docName);
                            nuoviId.Add(id_, retVal);
                        }
                    }
                    else if (retVal is MeasureDoc md)
                    {
                        // The id is split into docname, parameter and period. For example,
                        // "Doc1/LAeq 125/x" gives docname "Doc1", parameter "LAeq" and period 125.
                        // Ids that do not match get no new id and are not stored.
                        var rx = Regex.Match(md.Id, @"(?<docname>.*)/(?<parameter>.*)\s(?<period>\d+)\s?\d?/.*");
                        if (rx?.Success == true)
                        {
                            info.id = GetMeasureId(
                                rx.Groups["parameter"].Value,
                                md.ponderation,
                                int.Parse(rx.Groups["period"].Value),
                                rx.Groups["docname"].Value).Item3;
                            nuoviId.Add(md.Id, retVal);
                        }
                    }

                    // info.id stays empty for types that are not recognized and for ids that do
                    // not match, so those entities are returned without being stored.
                    if (!string.IsNullOrEmpty(info.id))
                    {
                        session.Store(retVal, info.id);

                        string dirPath = System.IO.Path.GetDirectoryName(path);
                        string fileName = System.IO.Path.GetFileNameWithoutExtension(path);
                        string prefix = string.Empty;

                        // Caso in cui il path è in una directory radice
                        prefix = System.IO.Path.Combine(dirPath, fileName);

                        if (prefix.EndsWith(@"\"))
                            prefix = prefix.Substring(0, prefix.Length - 1);

                        // Finds the series files that ExportTimeSeries wrote for this entity:
                        // "<stem>_<series>.ts.json" in the same folder.
                        var files = Directory.EnumerateFiles(dirPath, fileName + "_*.ts.json");

                        foreach (var f in files)
                        {
                            tsFiles.Add(f, (retVal, prefix));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            finally
            {
                log.Debug("End");
            }

            return retVal;
        }

        /// <summary>
        /// Appends an exported time history to the entity, split into series of at most 32 values
        /// per entry, named "&lt;name&gt;[0]", "&lt;name&gt;[1]" and so on. The width comes from
        /// the first row, so every row is assumed to have the same number of values.
        /// </summary>
        private static void ImportTimeSerie(object entity, string tsFile, string pathName, IDocumentSession session)
        {
            var ts = Newtonsoft.Json.JsonConvert.DeserializeObject<TimeHistory>(System.IO.File.ReadAllText(tsFile));

            if (ts != null)
            {
                System.Diagnostics.Trace.WriteLine($"Importing time series {tsFile} for {entity}");

                // Extract the name
                int counter = pathName.Length + 1;
                // The series name lies between prefix + "_" and ".ts.json". For example, prefix
                // "D\p" and file "D\p_LAeq.ts.json" (16 chars) give counter 4, length 16 − 8 − 4 =
                // 4, and so "LAeq".
                int fileNameLen = tsFile.Length - ".ts.json".Length - counter;
                string nameSerie = tsFile.Substring(counter, fileNameLen);
                // Rounds the width up to whole groups of 32: 70 values give 2 + 1 = 3 parts,
                // holding 32, 32 and 6 values.
                int parts = ts.Values2[0].Length / 32 + (ts.Values2[0].Length % 32 != 0 ? 1 : 0);

                List<ISessionDocumentTimeSeries> serie = new();
                for (int i = 0; i < parts; i++)
                {
                    serie.Add(session.TimeSeriesFor(entity, $"{nameSerie}[{i}]"));
                }

                for (int j = 0; j < ts.Timestamps.Length; j++)
                {
                    for (int i = 0; i < parts; i++)
                    {
                        // Part i of row j holds values 32·i up to 32·i+31 and carries the same
                        // timestamp as row j.
                        var span = ts.Values2[j].Skip(32 * i).Take(32);
                        serie[i].Append(ts.Timestamps[j], span, null);
                    }
                }
            }
        }

        /// <summary>
        /// Stores one exported attachment file back on the project and commits at once. The name is
        /// the unescaped file name and the MIME type is taken from the extension. Missing files are
        /// ignored.
        /// </summary>
        private static void ImportAttachment(Project p, string attachFile, IDocumentSession session)
        {
            if (File.Exists(attachFile))
            {
                using (var ms = new MemoryStream(File.ReadAllBytes(attachFile)))
                {
                    ms.Seek(0, SeekOrigin.Begin);

                    var name = Path.GetFileNameWithoutExtension(attachFile).UnescapeFileName();
                    var mime = Path.GetExtension(attachFile).GetMimeByExtension();
                    session.Advanced.Attachments.Store(p, name, ms, mime);
                    session.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Counts the entries of a named series with a raw RQL query, first in MeasureDocs and
        /// then, if the count is 0, in OctaveMeasureDocs. Returns 0 when the document or series
        /// exists in neither.
        /// </summary>
        private static long GetTimeSerieLength(string docId, string nameSerie, IDocumentSession session)
        {
            var tss = session.Advanced.RawQuery<TimeSeriesRawResult>(@"
							from MeasureDocs where  id()==$docId
							select timeseries(
								from $nameSerie
								select count())")
                                     .AddParameter("docId", docId)
                                     .AddParameter("nameSerie", nameSerie)
                                     .FirstOrDefault();

            var ret = tss?.Count ?? 0;

            if (ret == 0)
            {
                tss = session.Advanced.RawQuery<TimeSeriesRawResult>(@"
							from OctaveMeasureDocs where  id()==$docId
							select timeseries(
								from $nameSerie
								select count())")
                             .AddParameter("docId", docId)
                             .AddParameter("nameSerie", nameSerie)
                             .FirstOrDefault();

                ret = tss?.Count ?? 0;
            }

            return ret;
        }

        /// <summary>
        /// Returns name unchanged when no project name matches. Otherwise it appends one more than
        /// the largest number found after the name. For example, "Site", "Site 2" and "Site 5" give
        /// "Site 6"; "Site" alone gives "Site 1".
        /// </summary>
        private static string GetFreeProjectName(string name, IDocumentSession session)
        {
            string retVal = name;
            // The pattern is not anchored, so a name that only contains the given name, with or
            // without a space before the digits, also matches and can add to the number.
            var pattern = Regex.Escape(name) + @"\s?(\d*)";
            var regex = new Regex(pattern);
            var projects = session.Query<Project>()
                                  .Where(prj => Regex.IsMatch(prj.Name, pattern))
                                  .Select(prj => prj.Name);

            if (projects != null && projects.Count() > 0)
            {
                int idx = 0;
                foreach (var prj in projects)
                {
                    var match = regex.Match(prj);

                    // A name with no digits after it has an empty group 1 and leaves idx
                    // unchanged.
                    if (match?.Groups?.Count == 2 && !string.IsNullOrEmpty(match.Groups[1].Value))
                    {
                        int newIdx = Convert.ToInt32(match.Groups[1].Value);
                        if (newIdx > idx)
                        {
                            idx = newIdx;
                        }
                    }
                }

                retVal += $" {idx + 1}";
            }

            return retVal;
        }

        /// <summary>
        /// Looks up the series period in the octave collection and then in the measure collection.
        /// A zero result counts as not found. Falls back to 125 ms when nothing is found or when
        /// either argument is null or empty.
        /// </summary>
        private static TimeSpan GetPeriodo(string? docId, string nameSerie)
        {
            var retVal = TimeSpan.FromMilliseconds(125);

            if (!string.IsNullOrEmpty(docId) && !string.IsNullOrEmpty(nameSerie))
            {
                using (var session = Store.OpenSession(Options))
                {
                    retVal = GetPeriodo(session, docId, nameSerie, "OctavemeasureDocs");
                    if (retVal == TimeSpan.Zero)
                    {
                        retVal = GetPeriodo(session, docId, nameSerie, "MeasureDocs");
                    }

                    if (retVal == TimeSpan.Zero)
                    {
                        retVal = TimeSpan.FromMilliseconds(125);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads the named series between timeStart and timeEnd and drops every entry whose
        /// timestamp falls in one of the mask intervals. Returns an empty array when the series has
        /// no entries.
        /// </summary>
        private static TimeSeriesEntry[] GetTimeSerie(string docId, DateTime? timeStart, DateTime? timeEnd, List<IntervalloDateTime> maschere, IDocumentSession session, string name)
        {
            log.Debug("Begin");
            TimeSeriesEntry[] retVal = new TimeSeriesEntry[0];

            // The count is used to size the list in advance and to skip opening a stream for a
            // series that is empty or missing.
            var len = GetTimeSerieLength(docId, name, session);

            if (len > 0)
            {
                var tsStream = session.TimeSeriesFor(docId, name).Stream(timeStart, timeEnd);
                var temp = new List<TimeSeriesEntry>((int)len);
                while (tsStream.MoveNext())
                {
                    if (!IntervalloDateTime.PointIn(maschere, tsStream.Current.Timestamp, false))
                    {
                        var orig = tsStream.Current;
                        // Each kept entry is copied into a new TimeSeriesEntry with only its
                        // timestamp and values.
                        temp.Add(new TimeSeriesEntry() { Timestamp = orig.Timestamp, Values = orig.Values });
                    }
                }
                retVal = temp.ToArray();
            }
            log.Debug("End");
            return retVal;
        }

        /// <summary>
        /// Joins series read in parallel, such as the 32-value parts written by ImportTimeSerie,
        /// into one wide row per index. Timestamps and the row count come from the first series;
        /// ret is resized to match and also returned.
        /// </summary>
        private static TimeSeriesEntry[] MergeTimeSeries(ref TimeSeriesEntry[] ret, List<TimeSeriesEntry[]> singole)
        {
            if (singole.Count > 0)
            {
                if (singole[0].Length != 0)
                {
                    int count = singole[0].Length;

                    Array.Resize(ref ret, count);

                    // The rented buffer must fit the widest joined row. Its size is the sum of
                    // each series' first-row width: parts of 32, 32 and 6 give 70.
                    int span = singole.Sum(s => s?.Length > 0 ? s[0].Values.Length : 0);
                    var largeArray = ArrayPool<double>.Shared.Rent(span);

                    for (int i = 0; i < count; i++)
                    {
                        int start = 0;
                        foreach (var tsSingola in singole)
                        {
                            // A series shorter than the first one adds nothing to the later rows,
                            // so those rows come out narrower.
                            if (tsSingola.Length > i)
                            {
                                var subArray = tsSingola[i].Values;
                                var subArraySpan = subArray.AsSpan();
                                var largeSpan = largeArray.AsSpan(start, subArray.Length);
                                subArraySpan.CopyTo(largeSpan);
                                start += subArray.Length;
                            }
                        }
                        ret[i] = new TimeSeriesEntry()
                        {
                            Timestamp = singole[0][i].Timestamp,
                            Values = largeArray.AsSpan(0, start).ToArray()
                        };
                    }
                    ArrayPool<double>.Shared.Return(largeArray);
                }
            }

            return ret;
        }
    }
}
