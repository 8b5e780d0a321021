/*
 * Persists sound-measurement projects in RavenDB and reads back their attachments and time series.
 * SaveProject copies edited fields onto the stored project, keeps the stored per-document
 * statistics and syncs MeasureDoc names. It then writes screenshots, report tables and the plain
 * map. The statistics helpers take a caller-owned session passed as object, append or read
 * time-series entries keyed by OLE Automation dates, and leave persistence to SaveChanges. The
 * Add* methods turn instrument spectra into (MeasureDoc, name, values) tuples through
 * InsertNewOctave, appending them both to the caller's list and to the document's spectrum
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using MiriLia.NsUtility;
using log4net;
using Newtonsoft.Json;
using Raven.Client.Documents;
using Raven.Client.Documents.BulkInsert;
using Raven.Client.Documents.Operations;
using Raven.Client.Documents.Operations.Attachments;
using Raven.Client.Documents.Operations.TimeSeries;
using Raven.Client.Documents.Queries.TimeSeries;
using Raven.Client.Documents.Queries.Timings;
using Raven.Client.Documents.Session;
using Raven.Client.Documents.Session.TimeSeries;
using Raven.Client.Extensions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiriLia.NsModules.Db;

public partial class TimeSerie:SessionBase
{
    /// <summary>
    /// Salva il progetto.
    /// </summary>
    /// <param name="project"></param>
    public static void SaveProject(Project project, bool savePlainMap = true, object? sessionObj	= null)
    {
	    log.Debug("Begin");
	    IDocumentSession? session = null;
	    try
	    {
		    //inserisce la versione di sorgenti nel progetto per controllare la validità dei file e delle tabelle salvati sul resources
		    SetSorgentiVersion(project);
			// With a caller-supplied session the caller owns it: this method then neither calls
			// SaveChanges nor closes it (see the sessionObj == null checks below), so the edits
			// persist only when the caller saves.
			if ( sessionObj is IDocumentSession s)
	            session = sessionObj as IDocumentSession;
	        else
				session = SessionBase.Store.OpenSession(SessionBase.Options);
            
            if(session != null)
            {
	            //scrittura delle tabelle di misure unique static
	            SetNuoviSpettri(session, project);
	            //l'oggetto MeasureDoc  per le misure rimane sempre uguale, si devono solo aggiungere le nuove
	            AddNuoveMisure(session, project);
				//Load project from DB. This will be attached as a document into the session
			    Project existingProject = session.Load<Project>(project.Id);

		        // Fields are copied onto the entity loaded by this session so that change tracking
		        // writes them on SaveChanges; the incoming project object is never stored
		        // directly.
		        existingProject.Name = project.Name;
			    existingProject.Descrizione = project.Descrizione;
			    existingProject.Building = project.Building;   
			    existingProject.Config = project.Config;
			    existingProject.Reports = project.Reports;
			    existingProject.DataUltimaModifica = project.DataUltimaModifica;
			    existingProject.Viste = project.Viste;
			    existingProject.Markers = project.Markers;
			    existingProject.Tonali = project.Tonali;

			    var dictTable = new Dictionary<string,string>();
				
				foreach (var document in project.Documents)
				{
					
					//memorizziamo le statistiche temporali e sugli eventi della versione presente sul database per non perderle in fase di salvataggio
					var docDB = existingProject.Documents.FirstOrDefault(dbd => dbd.metadata.id == document.metadata.id);
					// The stored statistics replace whatever the incoming document carries. A
					// document with no stored match by metadata.id gets empty dictionaries.
					document.StatisticsTime = docDB?.StatisticsTime ?? new Dictionary<string, StatisticsTimeMeasureDoc>();
					document.StatisticsEvents = docDB?.StatisticsEvents ?? new Dictionary<string, StatisticsMeasureDoc>();
					
					
					//dictionary serve per modificare i nomi delle tabelle nelle series (anche se queste potrebbero perderi di significato) nelle ultima versione
					foreach (var tsd in document.SingleMeasures)
					{
						// dictTable maps measure id to name across every document and every
						// measure list. The first name met for an id wins, and later duplicates
						// are ignored.
						if (!dictTable.ContainsKey(tsd.Id))
							dictTable.Add(tsd.Id,tsd.Name);
					}
					
					foreach (var tsd in document.octaveMeasures)
					{
						if(!dictTable.ContainsKey(tsd.Id))
							dictTable.Add(tsd.Id,tsd.Name);
					}
					
					foreach (var tsd in document.thirdOctaveMeasures)
					{
						if(!dictTable.ContainsKey(tsd.Id))
							dictTable.Add(tsd.Id,tsd.Name);
					}
					
					foreach (var tsd in document.FFTMeasures)
					{
						if(!dictTable.ContainsKey(tsd.Id))
							dictTable.Add(tsd.Id,tsd.Name);
					}
					
					foreach (var tsd in document.MisurePerPeriodo)
					{
						if(!dictTable.ContainsKey(tsd.Id))
							dictTable.Add(tsd.Id,tsd.Name);
					}
					
					SetImpulsi(session, document);
				}
				
				//aggiorniamo i documenti
			    existingProject.Documents = project.Documents; //in resources non ci sono Status Attrituibili alla misura

			    JsonSerializerOptions jsonOptions = new JsonSerializerOptions()
			    {
				    WriteIndented = true,
				    IncludeFields = true,
				    PropertyNameCaseInsensitive = true,
				    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
			    };
                
			    
			    // Aggiorniamo i nomi delle tabelle nel MeasureDoc
			    var measureDocs = session.Load<MeasureDoc>(dictTable.Keys);
                
			    // Loading by several ids returns a dictionary keyed by id whose value is null for
			    // ids with no stored MeasureDoc, hence the null check. Only names that differ are
			    // reassigned, so unchanged MeasureDocs are not modified in the session.
			    foreach (var mDocId in measureDocs.Keys)
			    {
				    if (measureDocs[mDocId] != null && measureDocs[mDocId].name != dictTable[mDocId])
						measureDocs[mDocId].name = dictTable[mDocId];
			    }
			    
				// Only a session opened here is saved. Screenshots and report tables are written
				// afterwards, outside this session.
				if(sessionObj == null)
					session.SaveChanges();
			    /////==============salvataggio pdf e table di report===================
			    if(project.Id!=null)
			    {
					// These run even when a caller-supplied session has not been saved yet.
					SetScreenShots(project.Id,project.Reports);
					SetReportTables(project.Id,project.Reports);
			    }
			    /////================================================================
			    
				if(savePlainMap)
			    	//se c'è l'hash map é intera, senza non la considero valida e la ricreo. se il progetto non ha hash map lo aggiungo anche in questo caso.
		            SavePlainMap(project);
				
				if(sessionObj == null)
					CloseSession(session);
            }
        
        } catch ( Exception e ) {
            // The exception is logged and rethrown unchanged.
            log.Error(e);
            throw;
        }
        finally {
	        if ( sessionObj == null && session != null )
                CloseSession(session);
        }
        log.Debug("End");
    }

    public static void DuplicaProgetto(string projectId, Project project)
    {
	    using ( var session = SessionBase.Store.OpenSession(SessionBase.Options) )
	    {
		    // Both dates are set to now because the copy is a new project. StoreNewProject returns
		    // the entity that the following assignments modify before the single SaveChanges.
		    project.DataCreazione = DateTime.Now;
		    project.DataUltimaModifica = DateTime.Now;
		    var nuovoDoc = StoreNewProject(project, session);
			var _originalProject = session.Load<Project>(projectId);
			// Documents and Config come from the stored original, not from the passed project,
			// while the copy starts with no reports.
			nuovoDoc.Documents = _originalProject.Documents;
		    nuovoDoc.Reports = new List<Report>();
		    nuovoDoc.Config = _originalProject.Config;
		    session.SaveChanges();
	    }
    }

    public static IList<Project> GetAllProjects()
    {
       IList<Project> prjs = new List<Project>(); 
	  
        using ( var session = SessionBase.Store.OpenSession(SessionBase.Options) )
        {
	        // The projection returns Documents as an empty list. A null IsDemo becomes false and a
	        // null Module becomes Modules.Ns5.
	        prjs = session.Query<Project>()
			        .Select(p => new Project{Documents = new List<Document>(),Name = p.Name,Id = p.Id, ParentProject = p.ParentProject,
				        DataCreazione = p.DataCreazione, DataUltimaModifica = p.DataUltimaModifica, Descrizione = p.Descrizione,
				        IsDemo = p.IsDemo ?? false,Module = p.Module ?? Modules.Ns5}).ToList();
        }
        return prjs;
    }

	public static void InsertNewAnalisi(object sessionObj, AnalisiStatistica analisi)
	{
		try
        {
            if (sessionObj != null)
            {
                var session = sessionObj as IDocumentSession;
                if (session != null)
                {
					// The analysis is stored under its own Id. Nothing happens when sessionObj is
					// null or not an IDocumentSession, and nothing reaches the database until
					// SaveChanges.
					session.Store(analisi, analisi.Id);
                }
            }
        }
        catch (Exception)
        {
            throw;
        }
	}

	public static void InsertNewStatistica(object sessionObj, string idAnalisi, string idStatistica, List<(double,double)> values)
	{
		try
        {
            if (sessionObj != null)
            {
                var session = sessionObj as IDocumentSession;
                if (session != null)
                {
					// An empty or null idStatistica skips the append without any error.
					if (!string.IsNullOrEmpty(idStatistica))
	                {
		                var timeSeriesRS = session.TimeSeriesFor(idAnalisi, idStatistica);
		                foreach (var value in values)
		                {
			                // Item1 is an OLE Automation date (days as a double, with the fraction
			                // as time of day, so x.5 is noon) and becomes the entry timestamp;
			                // Item2 is the value. Appends stay buffered in the session until
			                // SaveChanges.
			                timeSeriesRS.Append(DateTime.FromOADate(value.Item1), value.Item2);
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

	public static List<(double,double)> LoadStatistica(object sessionObj, AnalisiStatistica analisi, string idStatistica)
	{
		var results = new List<(double,double)>();
		try
		{
			if (sessionObj != null)
			{
				var session = sessionObj as IDocumentSession;
				if (session != null)
				{
					// Reverses InsertNewStatistica: each entry's timestamp goes back to an OLE
					// Automation double paired with its value. Without a usable session the empty
					// list is returned.
					results = session.TimeSeriesFor(analisi.Id, idStatistica).Get()
						?.Select(e => (e.Timestamp.ToOADate(), e.Value)).ToList() ?? results;
				}
			}
		}
		catch (Exception)
		{
			throw;
		}

		return results;
	}

	public static void RemoveStatistica(object sessionObj, AnalisiStatistica analisi, string idStatistica)
	{
		if (sessionObj != null)
        {
            var session = sessionObj as IDocumentSession;
            if (session != null)
            {
				try
				{
					var rs = session.TimeSeriesFor(analisi.Id, idStatistica);
					// The series is deleted as a whole only when Get returns a non-null result,
					// and the deletion is applied on SaveChanges.
					if(rs.Get() != null)
						rs.Delete();
				}
				catch (Exception)
				{
					throw;
				}
            }
        }
	}

	public static void RemoveAnalisi(object sessionObj, string analisiId)
	{
		if (sessionObj != null)
        {
            var session = sessionObj as IDocumentSession;
            if (session != null)
            {
				try
				{
					// Deletes the document by id; like the other helpers, the deletion is only
					// queued in the session.
					session.Delete(analisiId);
				}
				catch (Exception)
				{
					throw;
				}
            }
        }
	}
	
	public static void SaveChanges(object sessionObj)
	{
		if (sessionObj != null)
        {
            var session = sessionObj as IDocumentSession;
            if (session != null)
            {
				try
				{
					// Commits whatever InsertNewAnalisi, InsertNewStatistica, RemoveStatistica and
					// RemoveAnalisi queued on the same session.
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
		List<Bitmap> filist= new List<Bitmap>();
			
			using ( var session = SessionBase.Store.OpenSession(SessionBase.Options) )
			{
				Project project = session.Load<Project>(projectId);
				var attachments = session.Advanced.Attachments.GetNames(project);
				foreach (var at in attachments)
				{
					// Attachments of a view are recognised by a name prefix equal to the view id.
					// Every match is decoded, so a view may yield several bitmaps or none.
					if (at.Name.StartsWith(v.Id))
					{
						using (var at2 = session.Advanced.Attachments.Get(project, at.Name))
						{
							if (at2 != null)
							{
								filist.Add((Bitmap)Image.FromStream(at2.Stream));
							}
						}
					}
				}
		}

		return filist;
	}
	
	public static Bitmap GetReportScreenShot(string name, string projectId)
	{
		Bitmap file =null;
		using ( var session = SessionBase.Store.OpenSession(SessionBase.Options) )
		{
			Project project = session.Load<Project>(projectId);
			using (var attch = session.Advanced.Attachments.Get(project, name))
			{
				if (attch != null)
				{
					// The result stays null when the project has no attachment with exactly this
					// name.
					using (var img = Image.FromStream(attch.Stream))
						file = new Bitmap(img);
				}
			}
		}

		return file;
	}
	
	public static byte[] GetReportTable(string name, string projectId)
	{
		return GetAttachment(projectId, name);
	}

	public static DateTime FirstTimeStamp(string docId, string nameSerie,bool octave = false)
	{
		var ret = DateTime.MinValue;
		// The octave flag picks which collection the raw query searches, while the document itself
		// is loaded as Document.
		string nameCollection = octave ? "OctavemeasureDocs" : "MeasureDocs";
		if (!string.IsNullOrEmpty(docId))
		{
			using (var session = Store.OpenSession(Options))
			{
				var doc = session.Load<Document>(docId);

				if (doc != null)
				{
					// The series name sent to the query is the first one the session lists for the
					// document.
					var measures = ((IAdvancedDocumentSessionOperations)session.Advanced).GetTimeSeriesFor(doc);
					if (measures is { Count: > 0 })
					{
						// "first 1 seconds" returns the entries in the series' first second, and
						// the earliest of them is Results[0]. If nothing is found the result stays
						// DateTime.MinValue.
						var timeSerie = session.Advanced.RawQuery<TimeSeriesRawResult>($@"
				from {nameCollection} where  id()==$docId
				select timeseries(
					from $nameSerie
					first 1 seconds)")
							.AddParameter("docId", docId)
							.AddParameter("nameSerie", measures[0])
							.ToList();
						if (timeSerie != null && timeSerie.Count() > 0 && timeSerie.First()?.Results?.Count() > 0)
						{
							ret = timeSerie.First().Results[0].Timestamp;
						}
					}
				}
			}
		}

		return ret;
	}

	public static DateTime LastTimeStamp(string docId, string nameSerie, bool octave = false)
	{
		var ret = DateTime.MinValue;
		string nameCollection = octave ? "OctavemeasureDocs" : "MeasureDocs";
		if (!string.IsNullOrEmpty(docId))
		{
			using (var session = Store.OpenSession(Options))
			{
				var doc = session.Load<Document>(docId);

				if (doc != null)
				{
					var measures = ((IAdvancedDocumentSessionOperations)session.Advanced).GetTimeSeriesFor(doc);
					if (measures is { Count: > 0 })
					{
						// Mirrors FirstTimeStamp: it uses the last listed series, takes the
						// entries of its final second and returns the latest one, else
						// DateTime.MinValue.
						var timeSerie = session.Advanced.RawQuery<TimeSeriesRawResult>($@"
					from {nameCollection} where  id()==$docId
					select timeseries(
						from $nameSerie
						last 1 seconds)")
							.AddParameter("docId", docId)
							.AddParameter("nameSerie", measures[^1])
							.ToList();

						if (timeSerie != null && timeSerie.Count() > 0 && timeSerie.First()?.Results?.Count() > 0)
						{
							ret = timeSerie.First().Results.Last().Timestamp;
						}
					}
				}
			}
		}
		return ret;
	}

	public static (string id, string name, string nameTable) GetMeasureId(string parameter, string ponderation, double period, string nameDoc)
	{
		// The first call for a key stores 0 and gives an empty number. Each later call increments
		// first, so repeated calls for "LAeq 1" give "", " 1", " 2". The table path is key + "/",
		// prefixed by nameDoc + "/" when nameDoc is set, e.g. "Doc/LAeq 1/".
		var key = $"{parameter} {period}";
		var number = "";
		if (_countParameters.ContainsKey(key))
		{
			number = " " + (++_countParameters[key])  ;
		}
		else
		{
			_countParameters[key] = 0;
		}
		return (key,number, string.IsNullOrEmpty(nameDoc) ? key + "/" : nameDoc + "/" + key + "/");
	}
	
	public static TimeSeriesEntry[] TimeSeriesByTimeHistory(TimeHistory th)
	{
		// Entry i pairs Timestamps[i] with Values[i], so both must hold at least Count items.
		TimeSeriesEntry[] ts = new TimeSeriesEntry[th.Count];
		for (int i=0;i< th.Count;i++)
		{
			ts[i] = new TimeSeriesEntry(){Timestamp =  th.Timestamps[i],Values = th.Values[i]};
		}
		return ts;
	}
	
	public static Bitmap? LoadBitmap(string name, string projectId)
	{
		return GetReportScreenShot(name, projectId);
	}

	public static bool AddOctave(Dl5 dl5, string name, Document doc, List<(MeasureDoc measureDoc, string name, List<(DateTime time, double?[] rawValues)> values)> mds, Raven.Client.Documents.Session.IDocumentSession session )
	{
		log.Debug("Begin");
		var ret = false;
		if (dl5.octaveMeasures?.config != null && dl5.octaveMeasures.values != null)
		{
			foreach (var tom in dl5.octaveMeasures.config)
			{
				// For each configured octave measure, this collects the samples carrying that
				// measure id and converts their Unix timestamps to DateTime. Measures with no
				// samples are skipped.
				var values = dl5.octaveMeasures
					.values.Where(v=>v?.data != null && v.data.ContainsKey(tom.measureId))
					.Select(v => (DateTimeExtension.UnixTimeStampToDateTime(v.timestamp), v.data[tom.measureId]))
					.ToList();
				if(values.Count == 0)
					continue;
				// The tuple goes to mds for the caller, and its OctaveMeasureDoc, when it is one,
				// also goes to doc.OctaveMeasuresDoc.
				var mdOctave = InsertNewOctave(session,doc.octaveMeasures,tom,tom.measureId,values,name, dl5);
				mds.Add(mdOctave);
				if (mdOctave.Item1 is OctaveMeasureDoc mdOctaveDoc)
				{
					doc.OctaveMeasuresDoc.Add(mdOctaveDoc);
				}
			}

			// mds is shared with the caller, so entries appended before this call also make the
			// result true.
			ret = dl5.octaveMeasures.config.Count()> 0 && mds.Count>0;
		}
		log.Debug("End");
		
		return ret;
	}
	
	public static bool AddThirdOctave(Dl5 dl5, string name, Document doc, List<(MeasureDoc measureDoc, string name, List<(DateTime time, double?[] rawValues)> values)> mds, Raven.Client.Documents.Session.IDocumentSession session)
	{
		log.Debug("Begin");
		var ret = false;
		if (dl5.thirdOctaveMeasures?.config != null)
		{
			foreach (var tom in dl5.thirdOctaveMeasures.config)
			{
				var values = dl5.thirdOctaveMeasures
					.values.Where(v=>v?.data != null && v.data.ContainsKey(tom.measureId))
					.Select(v => (DateTimeExtension.UnixTimeStampToDateTime(v.timestamp),
						v.data[tom.measureId]))
					.ToList();
				// Unlike AddOctave, measures with no samples are not skipped here, and
				// InsertNewOctave receives the extra true argument.
				var mdOctave = InsertNewOctave(session,doc.thirdOctaveMeasures,tom,tom.measureId,values,name, dl5,true);
				mds.Add(mdOctave);
				
				if (mdOctave.Item1 is OctaveMeasureDoc mdOctaveDoc)
				{
					doc.ThirdOctaveMeasuresDoc.Add(mdOctaveDoc);
				}
			}

			ret = dl5.thirdOctaveMeasures.config.Count()> 0 && mds.Count>0;
		}
		log.Debug("End");
		
		return ret;
	}
	
	public static bool AddFFT(Dl5 dl5, string name, Document doc, List<(MeasureDoc measureDoc, string name, List<(DateTime time, double?[] rawValues)> values)> mds, Raven.Client.Documents.Session.IDocumentSession session )
	{
		var ret = false;
		if (dl5.FFTMeasures?.config != null)
		{
			foreach (var tom in dl5.FFTMeasures.config)
			{
				var values = dl5.FFTMeasures
					.values.Where(v=>v?.data != null && v.data.ContainsKey(tom.measureId))
					.Select(v => (DateTimeExtension.UnixTimeStampToDateTime(v.timestamp),
						v.data[tom.measureId]))
					.ToList();
				tom.band_number = tom.bands.Length;
				if (tom.bands.Length > 0)
				{
					tom.band_step = Convert.ToDouble(tom.bands[0], System.Globalization.CultureInfo.InvariantCulture);
				}

				// Both type fields are set to FFT before the config goes to InsertNewOctave, which
				// stores FFT spectra through the same path as octave ones.
				tom.spectreType = SpectreType.FFT.ToString();
				tom.type = SpectreType.FFT.ToString();
				tom.bands = new string[] { };
				
				var mdOctave = InsertNewOctave(session,doc.FFTMeasures,tom,tom.measureId,values,name,dl5,true);
				mds.Add(mdOctave);
				
				if (mdOctave.Item1 is OctaveMeasureDoc mdOctaveDoc)
				{
					doc.FFTMeasuresDoc.Add(mdOctaveDoc);
				}
			}

			// Same rule as AddOctave: the result is true when there is config and mds is
			// non-empty.
			ret = dl5.FFTMeasures.config.Count()> 0 && mds.Count>0;
		}
		
		return ret;
	}
}
