/*
 * Static data-access helpers for sound measurements kept in RavenDB, each opening its own session
 * from SessionBase.Store and SessionBase.Options unless the caller passes one in. The main path is
 * PopulateDb: it merges adjacent WAV clips with MergeWavs and SaveWave, builds a Document from the
 * imported recording and collects its measures. It then saves them, bulk-inserts the time series,
 * flags those series read-only in the database record, and uses two TaskCompletionSources to
 * coordinate with the attachment work. The other helpers read project attachments into memory or
 * onto disk through a folder-containment check, copy series in chunks, and delete measures,
 * documents or attachments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MiriLia.NsModules.Db;
using MiriLia.NsModules.Legacy;
using MiriLia.RavenDb.Entities;
using MiriLia.NsUtility;
using Raven.Client.Documents;
using Raven.Client.Documents.BulkInsert;
using Raven.Client.Documents.Operations.Attachments;
using Raven.Client.Documents.Queries.TimeSeries;
using Raven.Client.Documents.Session;
using Raven.Client.Documents.Session.TimeSeries;
using Raven.Client.Json;
using Raven.Client.ServerWide;
using Raven.Client.ServerWide.Operations;

namespace MiriLia.NsModules.Db
{
	public partial class TimeSerie : SessionBase
	{
		/// <summary>
		/// Restituisce un tempo fra due timeserie. Se la serie non esiste o fa riferimento ad un documento che non esiste, restituisce TimeSpan.MinValue
		/// </summary>
		/// <param name="session">Sessione aperta</param>
		/// <param name="docId">id del documento</param>
		/// <param name="nameSerie">nome della timeserie</param>
		/// <param name="collection">nome della collezione a cui appartiene il documento</param>
		/// <returns></returns>
		public static TimeSpan GetPeriodo(IDocumentSession session, string docId, string nameSerie, string collection)
		{
			// Stays TimeSpan.Zero when either id is empty, no document matches, or the series has
			// fewer than two entries in its first second.
			TimeSpan ret = TimeSpan.Zero;
			if (!string.IsNullOrEmpty(docId) && !string.IsNullOrEmpty(nameSerie))
			{
				// Reads only the entries in the first second of the series; the gap between the
				// first two timestamps is taken as the sampling period, e.g. entries at
				// 10:00:00.000 and 10:00:00.125 give 125 ms.
				var res = session.Advanced.RawQuery<TimeSeriesRawResult>($@"
						from {collection} where  id()==$docId
						select timeseries(
							from $nameSerie
							first 1 seconds)")
					.AddParameter(nameof(docId), docId)
					.AddParameter(nameof(nameSerie), nameSerie)
					.ToList();
				if (res != null)
					if (res.Count() > 0)
					{
						var fr = res.First();
						if (fr?.Results?.Count() > 1)
							ret = res.First().Results[1].Timestamp - res.First().Results[0].Timestamp;
					}
			}
			return ret;
		}

		/// <summary>
		/// Restituisce un allegato con un certo nome.
		/// </summary>
		/// <param name="projectId">ID progetto (nome)</param>
		/// <param name="id">ID misura</param>
		/// <returns></returns>
		public static byte[] GetAttachment(string projectId, string id)
		{
			// An empty array, not null, is returned when the project or the named attachment is
			// missing.
			var ret = new byte[0];
			using (var session = SessionBase.Store.OpenSession(SessionBase.Options))
			{
				var proj = session.Load<Project>(projectId);
				if (proj != null)
					using (var attach = session.Advanced.Attachments.Get(proj, id))
					{
						if (attach != null)
						{
							using (var ms = new MemoryStream())
							{
								IO.GetMemoryStream(attach.Stream, ms);
								ret = ms.ToArray();
							}
						}
					}
			}
			return ret;
		}

		/// <summary>
		/// Fetches a byte range (start/end, whole attachment when both are null) and copies it into
		/// a local MemoryStream rewound to position 0, so the returned stream does not depend on
		/// the session disposed below.
		/// </summary>
		public static Stream GetAttachmentStream_2(string projectId, string id, long? start = null, long? end = null)
		{
			Stream ret = null;
			using (var session = SessionBase.Store.OpenSession(SessionBase.Options))
			{
				var proj = session.Load<Project>(projectId);
				using (var attach = session.Advanced.Attachments.GetRange(proj, id, start, end))
				if (attach != null)
				{
					// Not disposed here: ownership passes to the caller with the returned stream.
					var ms = new MemoryStream();
					IO.GetMemoryStream(attach.Stream, ms);

					ms.Seek(0, SeekOrigin.Begin);
					ret = ms;
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns the range stream straight from the attachment result, without the buffering done
		/// in GetAttachmentStream_2.
		/// </summary>
		public static Stream GetAttachmentStream(string projectId, string id, long? start = null, long? end = null)
		{
			Stream ret = null;
			using (var session = SessionBase.Store.OpenSession(SessionBase.Options))
			{
				var proj = session.Load<Project>(projectId);
				ret = session.Advanced.Attachments.GetRange(proj, id, start, end).Stream;
			}
			return ret;
		}

		/// <summary>
		/// Writes every attachment of the project into folder and records each written path in
		/// files under the key projectId_name.
		/// </summary>
		public static void DownloadAllAttachment(string projectId, string folder, Dictionary<string, string> files)
		{
			using (var session = SessionBase.Store.OpenSession(SessionBase.Options))
			{
				var proj = session.Load<Project>(projectId);
				if (proj != null)
					session.Advanced.Attachments.GetNames(proj).ToList().
						ForEach(a =>
						{
							using (var attach = session.Advanced.Attachments.Get(proj, a.Name))
							{
								if (attach != null)
								{
									SaveAttachment(projectId, folder, files, a.Name, attach.Stream);
								}
							}
						});
			}
		}

		public static void SaveAttachment(string projectId, string folder, Dictionary<string, string> files, string name, Stream attach)
		{
			using (var ms = new MemoryStream())
			{
				IO.GetMemoryStream(attach, ms);
				var attachBuffer = ms.ToArray();

				SaveAttachment(projectId, folder, files, name, attachBuffer);
			}
		}

		/// <summary>
		/// Any name containing "wav" in any case gets ".wav" appended, e.g. "clipwav" becomes
		/// "clipwav.wav"; the name is then passed through GetWindowsCompatiblePath and
		/// CombineInFolder before writing.
		/// </summary>
		public static void SaveAttachment(string projectId, string folder, Dictionary<string, string> files, string name, byte[] buffer)
		{
			var path = CombineInFolder(folder, Facility.GetWindowsCompatiblePath(name.ToLower().Contains("wav") ? name + ".wav" : name));
			File.WriteAllBytes(path, buffer);
			// Dictionary.Add throws on a duplicate key, so downloading the same attachment twice
			// into one dictionary fails after the file is already written.
			files.Add(GetDownloadedAttahmentId(projectId, name), path);
		}

		public static string GetDownloadedAttahmentId(string projectId, string name) => $"{projectId}_{name}";

		/// <summary>
		/// Resolves name against folder (current directory when folder is null or empty) and throws
		/// unless the full path stays inside that folder.
		/// </summary>
		private static string CombineInFolder(string folder, string name)
		{
			var path = Path.Combine(folder ?? string.Empty, name);
			var basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
			// The trailing separator keeps a sibling such as "C:\outside\x" from passing as inside
			// "C:\out"; with folder "C:\out" and name "..\x" the full path "C:\x" fails the check
			// and throws.
			var prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
			if (!Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException($"Invalid file name: {name}");
			return path;
		}

		/// <summary>
		/// Values are read once, then appended to each series whose name starts with nameSerie,
		/// shifted by offset; all appends are committed together by the single SaveChanges at the
		/// end.
		/// </summary>
		public static void CloneTimeSerie(string docId, string nameSerie, string newName, TimeSpan offset, bool octave)
		{
			using (var session = SessionBase.Store.OpenSession(SessionBase.Options))
			{
				// A null result leaves the document untouched.
				var timeSerie = GetAllByDocId5(docId, nameSerie, null, null, "", -1, octave: octave);
				if (timeSerie == null)
					return;

				var doc = session.Load<MeasureDoc>(docId);
				var timeSeriesNames = session.Advanced.GetTimeSeriesFor(doc);
				for (int j = 0; j < timeSeriesNames.Count; j++)
				{
					if (timeSeriesNames[j].StartsWith(nameSerie))
					{
						// The target series is named prefix[j], where j is the position of the
						// matched name in the document's list of series names, e.g. "noise[2]".
						var timeSerieAto = session.TimeSeriesFor(docId, GetTimeSerieName(newName, j));
						if (timeSerieAto != null)
						{
							// elimino quella esistente perchè se da errore non voglio mischiare le cose
							if (nameSerie == newName)
								timeSerieAto.Delete();

							if (timeSerie.Length > 0)
							{
								// Each chunked series holds the j-th slice of MAX_VALUES values:
								// from j*MAX_VALUES up to the smaller of (j+1)*MAX_VALUES and the
								// first entry's value count.
								var rangeMax = new Range(j * TimeSerie.MAX_VALUES, Math.Min(timeSerie[0].Values.Length, (j + 1) * TimeSerie.MAX_VALUES));
								for (int i = 0; i < timeSerie.Length; i++)
									if (timeSerie[i].Values?.Length > 0)
									{
										// Entries with a values array get their slice; entries
										// without one fall back to the single Value in the else
										// branch.
										IEnumerable<double> values = timeSerie[i].Values.Take(rangeMax);
										timeSerieAto.Append(timeSerie[i].Timestamp + offset, values);
									}
									else
										timeSerieAto.Append(timeSerie[i].Timestamp + offset, timeSerie[i].Value);
							}
						}
					}
				}
				session.SaveChanges();
			}
		}


		/// <summary>
		/// Restituisce la lista dei dbs
		/// </summary>
		/// <param name="url"></param>
		/// <param name="certificate"></param>
		/// <returns></returns>
		public static List<string> GetDbNames(string url, string certificate)
		{
			BaseLogged.log.Debug("Begin");
			List<string> dbs = new List<string>();
			try
			{
				// Sets DocumentStoreHolder.Url as a side effect, even if the listing below fails.
				DocumentStoreHolder.Url = url;
				var store = DocumentStoreHolder.CreateStore(url, certificate);
				// Lists at most 50 database names starting from offset 0.
				var getDbs = new GetDatabaseNamesOperation(0, 50);
				dbs = store.Maintenance.Server.Send(getDbs).ToList();
			}
			catch (Exception obj)
			{
				// Errors are logged and swallowed, so callers get an empty list instead of an
				// exception.
				BaseLogged.log.Error(obj);
			}
			BaseLogged.log.Debug("End");
			return dbs;
		}

		public static bool ProjectExists(string projectName)
		{
			using (var session = SessionBase.Store.OpenSession(SessionBase.Options))
				return session.Query<Project>().Any(p => p.Name == projectName);
		}

		/// <summary>
		/// When the caller passes an IDocumentSession, the deletion is only queued in it: saving
		/// and closing stay with the caller.
		/// </summary>
		public static void RemoveMeasurment(string id, object sessionObj = null)
		{
			BaseLogged.log.Debug("Begin");
			IDocumentSession session = null;
			try
			{
				if (sessionObj is IDocumentSession)
					session = sessionObj as IDocumentSession;
				else
					session = SessionBase.Store.OpenSession(SessionBase.Options);

				if (session != null)
				{
					// A MeasureDoc is tried first; an OctaveMeasureDoc with the same id is deleted
					// only when no MeasureDoc was found.
					var md = session.Load<MeasureDoc>(id);
					if (md != null)
						session.Delete(md);

					if (md == null)
					{
						var omd = session.Load<OctaveMeasureDoc>(id);
						if (omd != null)
							session.Delete(omd);
					}

					// Only a session opened here is saved here.
					if (sessionObj == null)
						session.SaveChanges();
				}
			}
			catch (Exception ex)
			{
				BaseLogged.log.Error(ex);
				throw;
			}
			finally
			{
				// Closing is skipped for a caller-supplied session, which the caller still owns.
				if (sessionObj == null && session != null)
					TimeSerie.CloseSession(session);
			}
		}

		/// <summary>
		/// Deletes the named attachment from the project and saves; a missing project is a no-op.
		/// </summary>
		public static void RemoveAllegato(string projectId, string name)
		{
			BaseLogged.log.Debug("Begin");
			using (var session = SessionBase.Store.OpenSession(SessionBase.Options))
			{
				var md = session.Load<Project>(projectId);
				if (md != null)
				{
					session.Advanced.Attachments.Delete(md, name);
					session.SaveChanges();
				}
			}
			BaseLogged.log.Debug("End");
		}

		/// <summary>
		/// Loads all referenced measures in one batch call, keyed by id.
		/// </summary>
		public static Dictionary<string, T> LoadMisure<T>(List<MeasureRef> single)
		{
			Dictionary<string, T> measures = new Dictionary<string, T>();
			using (var session = SessionBase.Store.OpenSession(SessionBase.Options))
				measures = session.Load<T>(single.Select(s => s.Id).ToArray());
			return measures;
		}

		/// <summary>
		/// Reads the whole file into memory and stores it under name, always with the "audio/wav"
		/// content type.
		/// </summary>
		public static void AddAllegato(string projectId, string name, string fileName)
		{
			BaseLogged.log.Debug("Begin");
			var fileBuffer = File.ReadAllBytes(fileName);
			SaveFile(projectId, name, fileBuffer, "audio/wav");
			BaseLogged.log.Debug("End");
		}

		private static string GetTimeSerieName(string prefix, int index = 0) => $"{prefix}[{index}]";

		private static Project StoreNewProject(Project project, IDocumentSession session)
		{
			// The id is the project name with a trailing slash, which RavenDB treats as a prefix
			// and completes with a server-generated suffix.
			var id = GetProjectId(project);
			session.Store(project, id);
			return project;
		}
		/// <summary>
		/// Runs only when the building has at least one map: each map is saved as a bitmap, its
		/// returned id recorded by key, and the project saved again.
		/// </summary>
		private static void SavePlainMap(Project project)
		{
			if (project?.Building?.Map?.Count() > 0)
			{
				// A new dictionary replaces any earlier MapId, and keys whose save returned an
				// empty id are left out.
				project.Building.MapId = new Dictionary<int, string>();
				foreach (var key in project.Building.Map.Keys)
				{
					var id = SaveBitmap(project.Id, TimeSerie.ID_BITMAP_PLAINMAP, key, project.Building.Map[key]);
					if (!string.IsNullOrEmpty(id))
						project.Building.MapId.Add(key, id);
				}
				SaveProject(project);
			}
		}

		private static string GetProjectId(Project project) => project.Name + "/";

		/// <summary>
		/// restituisce un tuple con pathTimeSerie, lastPath (costituito da FonoSN/Measure.measureId/Measure.period/) e idDoc
		/// </summary>
		/// <param name="omd"></param>
		/// <param name="docName"></param>
		/// <returns></returns>
		private static (string pathTimeSerie, string lastPath, string idDoc) GetOctaveId(OctaveMeasureDoc omd, string docName)
		{
			// The band count is passed in the period slot's neighbour as text, and the computed
			// document id is written back onto omd as a side effect.
			var ret = GetMeasureId(omd.measureId, omd.bands.Count.ToString(), omd.period, docName);
			omd.Id = ret.idDoc;
			return ret;
		}

		/// <summary>
		/// Deletes every measure referenced in the four measure lists and then the document itself;
		/// with a caller session these deletes are only queued until the caller saves.
		/// </summary>
		private static void RemoveDocument(IDocumentSession session, Document document)
		{
			bool iDispose = false;
			try
			{
				if (session == null)
				{
					session = SessionBase.Store.OpenSession(SessionBase.Options);
					iDispose = true;
				}

				foreach (MeasureRef mr in document.octaveMeasures)
					session.Delete(mr.Id);

				foreach (MeasureRef mr in document.SingleMeasures)
					session.Delete(mr.Id);

				foreach (MeasureRef mr in document.ReportMeasures)
					session.Delete(mr.Id);

				foreach (MeasureRef mr in document.thirdOctaveMeasures)
					session.Delete(mr.Id);

				session.Delete(document.metadata.id);

				if (iDispose)
					session.SaveChanges();

			}
			finally
			{
				// Only a session opened here is disposed.
				if (iDispose)
					session.Dispose();
			}
		}

		/// <summary>
		/// Carica il db
		/// </summary>
		/// <param name="dl5"></param>
		/// <param name="idProject"></param>
		/// <param name="name"></param>
		/// <param name="mergeAudioFile"></param>
		/// <returns></returns>
		protected static Document PopulateDb(Dl5 dl5, string idProject, string name, bool mergeAudioFile = true)
		{
			// The lock runs imports one at a time, so their document saves, bulk inserts and
			// database-record updates do not interleave.
			lock (_populateDbLock)
			{
				BaseLogged.log.Debug("Begin");
				// tcsAttachments is released once the document and series are written, or faulted
				// on error; tcsWithoutCommitBulk is handed only to AddAttachments and awaited at
				// the end. RunContinuationsAsynchronously keeps their continuations off the thread
				// that completes them.
				var tcsAttachments = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				var tcsWithoutCommitBulk = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

				try
				{
					// Only the series named "wav" (any case) drives merging; when none exists
					// MergeWavs returns the attachments unchanged.
					dl5.Attachments = MergeWavs(dl5.Attachments, dl5.SoundTimeSeries.FirstOrDefault(sts => string.Equals(sts.name, "wav", StringComparison.InvariantCultureIgnoreCase)), mergeAudioFile);

					// The serial number is the second space-separated token, taken only when there
					// are at least three, e.g. "A 12345 B" gives "12345" and "A 12345" gives an
					// empty string.
					var id = dl5.id?.Split(' ');
					var fonoSN = id != null && id.Length > 2 ? id[1] : string.Empty;
					// aggiungo il documento
					var ma = new Document
					{
						Application = dl5.Application,
						RecordTime = dl5.createdAt,
						Name = name ?? string.Empty,
						FonoSN = fonoSN,
						OriginalPath = dl5.File ?? string.Empty,
						Workspace = dl5.WorkspaceId ?? string.Empty,
						MeasureType = dl5.MeasureType,
						SourcePositionRead = dl5.SourcePosition,
						Notes = dl5.Notes,
						Attachments = dl5.Attachments.ToList(),
						Intervallo = new IntervalloDateTime { Id = Guid.NewGuid().ToString(), Start = dl5.minTimestamp, End = dl5.maxTimestamp }
					};
					ma.Strumenti = dl5.StrumentiMisurazione?.ToList() ?? new List<StrumentoMisurazione>();
					var doc = ma;

					BaseLogged.log.Debug("doc to insert: " + doc.Name);

					// creo la lista di Measure
					var measures = new List<(MeasureDoc, string, List<(DateTime, double?[])>)>();

					AddAttachments(idProject, doc, dl5.Attachments, tcsAttachments, tcsWithoutCommitBulk);

					// aggiungo gli eventi
					bool writeDoc = AddEvents(doc, dl5.Events);
					// The non-short-circuit |= still runs every Add step once writeDoc is true, so
					// all events and measures are collected.
					writeDoc |= AddThirdOctaveEvents(doc, dl5.ThirdOctaveEvents);
					writeDoc |= AddStatisticsEvents(doc, dl5.StatisticsEvents);
					writeDoc |= AddStatisticsTime(doc, dl5.StatisticsTime);
					writeDoc |= AddGlobals(doc, dl5.globalMeasures);

					using (var session = SessionBase.Store.OpenSession(SessionBase.Options))
					{
						// Both calls fill the shared measures list, which is persisted later in
						// one bulk insert.
						writeDoc |= AddSingleMeasuresOrGlobals(session, dl5, name, measures, dl5.reportMeasures, doc.ReportMeasures, doc.ReportMeasuresDoc);
						writeDoc |= AddSingleMeasuresOrGlobals(session, dl5, name, measures, dl5.singleMeasures, doc.SingleMeasures, doc.SingleMeasuresDoc);

						writeDoc |= AddThirdOctave(dl5, name, doc, measures, session);

						writeDoc |= AddOctave(dl5, name, doc, measures, session);

						AddMarkers(dl5, doc, idProject, tcsAttachments, session);

						writeDoc |= AddFFT(dl5, name, doc, measures, session);

						var seriesToMakeReadonly = new List<string>();

						// A document gets stored only when at least one step added events or
						// measures.
						if (writeDoc)
						{
							// mi faccio dare l'autorizzazione di inserire il documento da un'altra classe
							InsertNewDocument(session, doc, idProject);

							// Measures are written only for a Complete document; for other
							// statuses only the document itself is inserted.
							if (doc.Status == DocumentStatus.Complete)
							{
								// Measure ids are set from the document's saved id before
								// SaveChanges, so the measure documents and the series below refer
								// to it.
								foreach (var measure in measures)
									if (measure.Item1 != null)
										SetId(session, idProject, measure, doc.metadata.id);

								session.SaveChanges();

								// scrivo le misure tramite bulkInsert
								using (var bulkInsert = SessionBase.Store.BulkInsert())
								{
									foreach (var measure in measures)
									{
										if (measure.Item1 != null)
										{
											var param = string.IsNullOrEmpty(measure.Item1.parameter) ? measure.Item1.measureId : measure.Item1.parameter;

											// CPBFFT spectra are stored as attachments through the
											// session instead of as time series.
											if (measure.Item1 is OctaveMeasureDoc && (measure.Item1 as OctaveMeasureDoc).spectreType == SpectreType.CPBFFT.ToString()) // fft
											{
												AddFFTAttachment(session, measure.Item3, measure.Item1.Id, param);
												continue;
											}

											Trace.WriteLine(param);

											// Names returned by the bulk insert are collected so
											// those series can be flagged read-only once the
											// insert is complete.
											seriesToMakeReadonly.AddRange(AddTimeSerieBulk(bulkInsert, measure.Item3, measure.Item1.Id, param, measure.Item1.period));
										}
									}
								}
							}
						}
						else
						{
							doc.Status = DocumentStatus.Empty;
							BaseLogged.log.Warn("Non sono state aggiunte misure o eventi, quindi il documento non è stato salvato");
						}

						// The record is fetched and updated even when nothing was inserted, in
						// which case no settings change.
						var database = SessionBase.Store.Maintenance.Server.Send(new GetDatabaseRecordOperation(SessionBase.DbName));
						var currentIndex = database.Etag;
						foreach (var s in seriesToMakeReadonly)
							database.Settings[$"TimeSeries.{s}.ReadOnly"] = "true";

						// Passing the fetched Etag makes the update fail if the database record
						// changed since it was read.
						var result = SessionBase.Store.Maintenance.Server.Send(new UpdateDatabaseOperation(database, currentIndex));

						// Releases whatever AddAttachments and AddMarkers are waiting on, now that
						// the document exists.
						tcsAttachments.TrySetResult(true);
						BaseLogged.log.Debug($"sbloccato inserimento doc: " + doc.Name);
						// Blocks, still inside the lock, until AddAttachments completes
						// tcsWithoutCommitBulk.
						tcsWithoutCommitBulk.Task.Wait();
					}

					BaseLogged.log.Debug("End");
					return doc;
				}
				catch (Exception obj)
				{
					BaseLogged.log.Error(obj);
					// Faulting tcsAttachments makes waiting attachment work fail instead of
					// waiting forever; tcsWithoutCommitBulk is left as it is.
					tcsAttachments.TrySetException(obj);
					throw;
				}
			}
		}

		/// <summary>
		/// Elimina la clip audio per diminuire la dimensione dei campioni e la dimensione del db
		/// </summary>
		/// <param name="attachments"></param>
		/// <param name="audio"></param>
		/// <param name="mergeAudioFile"></param>
		/// <returns></returns>
		private static List<SoundSessionAttachment> MergeWavs(List<SoundSessionAttachment> attachments, Dl5SoundTimeSerie audio, bool mergeAudioFile)
		{
			// Groups audio clips whose times follow on within 1 ms into a single WAV, rewrites
			// audio.values as one entry per group and returns the attachments kept for those
			// groups. On error it logs and returns the original list, and audio.values keeps its
			// old content.
			BaseLogged.log.Debug("Begin");
			string tempPath = null;
			var result = attachments;

			var newValues = new List<Dl5SoundTimeSerieValue>();
			try
			{
				if (audio == null || audio.values == null || audio.values.Count == 0 || attachments == null || attachments.Count == 0)
				{
					BaseLogged.log.Debug("End");
					return result;
				}
				DateTime lastEnd = DateTime.MinValue;
				Dl5SoundTimeSerieValue firstVal = null;
				var listToMerge = new List<string>();
				var newIndexes = new List<int> { 0 };
				var listToDelete = new List<string>();


				// Attachments are sorted by the From of the value at the same index, so after
				// sorting tsOrdered[i] and attachementOrdered[i] refer to the same clip.
				var tsOrdered = audio.values.OrderBy(a => a.From).ToList();
				var attachementOrdered = attachments.Select((att, index) => new { att, index }).OrderBy(a => audio.values[a.index].From)
													.Select(a => a.att).ToList();

				for (int i = 0; i < attachementOrdered.Count; i++)
				{
					SoundSessionAttachment attach = attachementOrdered[i];
					var val = tsOrdered[i];

					// Only audio attachments that carry bytes are written to the temp folder and
					// take part in merging.
					if (attach.Type == TimeSerie.AUDIO_TYPE && attach.Attachment != null)
					{
						if (string.IsNullOrEmpty(tempPath))
							tempPath = System.IO.Path.GetTempPath();
						var fileName = CombineInFolder(tempPath, attach.FileName);
						File.WriteAllBytes(fileName, attach.Attachment);

						// A new group starts when a group is pending and either merging is disabled
						// or the clip begins more than 1 ms after the previous end. E.g. A
						// 10:00–10:01 and B starting 0.5 ms later merge, while C starting 5 s
						// after B flushes A+B and opens a new group.
						if ((!mergeAudioFile || lastEnd != DateTime.MinValue && val.From - lastEnd > TimeSpan.FromMilliseconds(1)) && listToMerge.Count > 0)
						{
							SaveWave(attachementOrdered, newValues, ref lastEnd, ref firstVal, listToMerge, newIndexes, i, val, fileName);

						}
						else
						{
							// Clips after a group's first are marked for deletion, since their
							// audio ends up in the merged file.
							if (listToMerge.Count > 0)
								listToDelete.Add(fileName);
							else
								firstVal = val;
							listToMerge.Add(fileName);
							lastEnd = val.To;
						}
					}
				}
				// Flushes the last pending group; val is null, so no new group is opened.
				SaveWave(attachementOrdered, newValues, ref lastEnd, ref firstVal, listToMerge, newIndexes, attachementOrdered.Count - 1, null, listToMerge.First());

				// Only positions in newIndexes survive: position 0 and each position where a new
				// group began.
				result = attachementOrdered.Where((a, index) => newIndexes.Contains(index)).ToList();

				// Deletion failures are ignored so that leftover temp files cannot fail the
				// import.
				listToDelete.ForEach(fileToDeleted =>
				{
					try
					{
						if (File.Exists(fileToDeleted))
							File.Delete(fileToDeleted);
					}
					catch { }
				});

				// The merged values replace the originals only after every step above has
				// succeeded.
				audio.values = newValues;
			}
			catch (Exception obj)
			{
				BaseLogged.log.Error(obj);
			}

			BaseLogged.log.Debug("End");
			return result;
		}

		/// <summary>
		/// Closes the current group: merges its files into the first one, appends one value
		/// spanning the group's first From to lastEnd, then makes fileName the start of the next
		/// group.
		/// </summary>
		private static void SaveWave(List<SoundSessionAttachment> attachments, List<Dl5SoundTimeSerieValue> newValues, ref DateTime lastEnd, ref Dl5SoundTimeSerieValue firstVal, List<string> listToMerge, List<int> newIndexes, int i, Dl5SoundTimeSerieValue val, string fileName)
		{
			// A group opened without an earlier clip takes val as its first value.
			if (firstVal == null)
				firstVal = val;
			// A single-file group is used as it is; only groups with several files are merged, the
			// output going to the first file's path.
			var resultTmp = listToMerge.First();
			if (listToMerge.Count > 1)
				resultTmp = Facility.MergeWavFiles(listToMerge.ToArray(), resultTmp);

			// The file that triggered the flush seeds the next group.
			listToMerge.Clear();
			listToMerge.Add(fileName);

			// rinomino il file con il nome del wav.
			attachments[newIndexes.Last()].FileName = Path.GetFileName(resultTmp);
			// The merged audio bytes are read back from disk, while name, url and metadata come
			// from the group's first value's first attachment.
			newValues.Add(new Dl5SoundTimeSerieValue
			{
				attachments = new List<Dl5SoundTimeSerieValueAttachment>() {
					new Dl5SoundTimeSerieValueAttachment {
						attachment =  File.ReadAllBytes(resultTmp),
						name = firstVal.attachments[0].name,
						url = firstVal.attachments[0].url,
						metadata = firstVal.attachments[0].metadata,
					}},
				From = firstVal.From,
				To = lastEnd,
			});

			// nuovo inizio e resetto l'ultima parte
			if (val != null)
			{
				// With a following clip, the new group begins at it and its position is kept in
				// newIndexes.
				lastEnd = val.To;
				firstVal = val;
				newIndexes.Add(i);
			}
		}
	}

}
