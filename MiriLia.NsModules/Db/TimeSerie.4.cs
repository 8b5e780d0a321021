/*
 * Writes acoustic measure and spectrum documents with their RavenDB time series, through either a
 * document session or a bulk insert. Each row's values are split into slices of at most
 * MAX_VALUES, and each slice goes to its own series named name[0], name[1] and so on. A row with
 * null or NaN values is first passed to ManageHole, which works out values from the nearest
 * complete rows. AddNuoveMisure and SetNuoviSpettri drain the measures and spectra queued on a
 * project's documents, store the ones not yet in the database, write their series and repoint
 * references in document lists, views and the building. Impulse repetitions and report tables are
 * written by replacing what was stored before.
 */
using Newtonsoft.Json;
using Raven.Client.Exceptions.TimeSeries;
using Raven.Client.Documents.Operations.TimeSeries;
using Raven.Client.Documents.Operations;
using Raven.Client.Documents.Session;
using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using MiriLia.NsUtility;
using log4net;
using System.ComponentModel;
using Sparrow.Json.Parsing;
using Raven.Client.Documents.BulkInsert;
using Raven.Client.ServerWide.Operations;
using Raven.Client.ServerWide;
using System.Diagnostics.Tracing;
using System.Net.NetworkInformation;
using Raven.Client.Documents.Operations.ConnectionStrings;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Numerics;

namespace MiriLia.NsModules.Db
{
    public partial class TimeSerie : SessionBase
    {
        /// <summary>
        /// Builds a dB measure document from one single-value config plus the dl5 session and
        /// workspace ids, queues it on the session, records a reference to it in singleMeasures,
        /// and returns the values reshaped so each row holds a one-element array, the row shape the
        /// series writers take.
        /// </summary>
        private static (MeasureDoc doc, string id, List<(DateTime, double?[])> values) InsertNewMeasure(IDocumentSession session, List<MeasureRef> singleMeasures, SingleMeasureConfig smc, List<(DateTime, double?)> smValues, string nameDoc, Dl5 dl5)
        {
            (string, string, string) idNomi = GetMeasureId(smc.label ?? smc.measureId, smc.pond, smc.period, nameDoc);
            // The id is the third part returned by GetMeasureId and the display name joins its
            // first two parts; the label is preferred over measureId when it is set.
            MeasureDoc smDoc = new()
            {
                CloudSessionId = dl5.id ?? string.Empty,
                Id = idNomi.Item3,
                attribute = smc.attribute,
                parameter = smc.label ?? string.Empty,
                unitOfMeasure = UnitàDiMisura.dB.ToString(),
                measureId = smc.measureId,
                period = smc.period,
                ponderation = smc.pond,
                name = idNomi.Item1 + idNomi.Item2,
                integration = smc.integration,
                classe = smc.classe,
                type = smc.type,
                format = smc.format,
                size = smc.size,
                CloudWorkspace = dl5.WorkspaceId ?? string.Empty,
                CloudLabel = smc.label ?? smc.measureId,
                MeasurementType = smc.MeasurementType,
                MeasurementStep = smc.MeasurementStep
            };
            session.Store(smDoc);
            singleMeasures.Add(new MeasureRef(smDoc.Id));
            return new(smDoc, smDoc.Id, smValues.Select(v => (v.Item1, new double?[] { v.Item2 })).ToList());
        }

        /// <summary>
        /// Writes the rows through a bulk insert, one series per slice of at most MAX_VALUES
        /// values, and returns the name of every part written, whether or not it had gaps; an empty
        /// row list only logs a warning and returns an empty list.
        /// </summary>
        private static List<string> AddTimeSerieBulk(BulkInsertOperation bulkInsert, List<(DateTime, double?[])> smValues, string id, string name, double period)
        {
            log.Debug("Begin");
            List<string> missing = new();
            if (smValues.Count > 0)
            {
                // The slice count comes from the first row's width, rounded up: with 70 values and
                // a limit of 32 it is 3, so name[0] and name[1] get 32 values each and name[2]
                // gets 6. Rows are expected to share that width.
                int count = (int)Math.Ceiling((double)smValues[0].Item2.Length / (double)MAX_VALUES);
                for (int j = 0; j < count; j++)
                {
                    string namePart = $"{name}[{j}]";
                    using (var timeSeriesBulkInsert = bulkInsert.TimeSeriesFor(id, namePart))
                    {
                        foreach (var v in smValues)
                        {
                            // Each row contributes only its j-th slice, so every part series gets
                            // one point per timestamp.
                            var part = v.Item2.Skip(j * MAX_VALUES).Take(MAX_VALUES);
                            // A null or NaN in the slice sends the row to ManageHole; IndexOf
                            // locates the first row equal to v.
                            if (part.Any(v => !v.HasValue || double.IsNaN(v.Value)))
                            {
                                ManageHole(smValues, smValues.IndexOf(v), period);
                            }
                            var partArray = part.Select(v => v.Value).ToArray();
                            for (int i = 0; i < partArray.Length; i++)
                            {
                                if (double.IsNaN(partArray[i]))
                                {
                                    // Any NaN still left in the slice is written as -20, so the
                                    // appended point has a number in each position.
                                    partArray[i] = -20d;
                                }
                            }
                            timeSeriesBulkInsert.Append(v.Item1, partArray);
                        }
                    }
                    missing.Add(namePart);
                }
            }
            else
            {
                log.Warn($"serie vuota per {name}-{period}");
            }
            log.Debug("End");
            return missing;
        }

        /// <summary>
        /// Same slicing as the bulk writer but through the session, so the appended points go out
        /// only when the session is next saved. After each part it also marks that series read-only
        /// in the database settings. It needs at least one row, because the slice count is read
        /// from the first row.
        /// </summary>
        private static void AddTimeSerie(IDocumentSession session, List<(DateTime, double?[])> smValues, string id, string name, double period)
        {
            log.Debug("Begin");
            int count = (int)Math.Ceiling((double)smValues[0].Item2.Length / (double)MAX_VALUES);
            smValues.IndexOf(smValues.FirstOrDefault(v => v.Item2[0] is double first && double.IsNaN(first)));
            for (int j = 0; j < count; j++)
            {
                string namePart = $"{name}[{j}]";
                var tsf = session.TimeSeriesFor(id, namePart);
                foreach (var v in smValues)
                {
                    var part = v.Item2.Skip(j * MAX_VALUES).Take(MAX_VALUES);
                    if (part.Any(v => !v.HasValue || double.IsNaN(v.Value)))
                    {
                        ManageHole(smValues, smValues.IndexOf(v), period);
                    }
                    tsf.Append(v.Item1, part.Select(v => v.Value));
                }
                // The database record is read and written back once per part, and each update is
                // sent to the server at once, independently of the session save.
                DatabaseRecordWithEtag record = Store.Maintenance.Server.Send(new GetDatabaseRecordOperation(DbName));                // Get the database record
                record.Settings[$"TimeSeries.{namePart}.ReadOnly"] = "true"; // Set the "ReadOnly" flag to "true"
                // Passing back the etag read with the record lets the server refuse the update if
                // the record changed between the read and the write.
                long newEtag = record.Etag;                                             // Save the current record 'Etag'
                UpdateDatabaseOperation update = new(record, newEtag);           // Define the operation
                Store.Maintenance.Server.Send(update);                                  // Execute the operation
            }
            log.Debug("End");
        }

        /// <summary>
        /// Finds the nearest rows before and after index whose values are all present and finite,
        /// and from them works out a timestamp and values for the row at index. When neither side
        /// has such a row, nothing is computed.
        /// </summary>
        private static void ManageHole(List<(DateTime, double?[])> smValues, int index, double period)
        {
            var hole = smValues[index];
            // When no row qualifies, FirstOrDefault yields a default tuple with a default
            // DateTime, which the checks below test for, and IndexOf then returns -1.
            var prev = smValues.Take(index).Reverse().FirstOrDefault(v => v.Item2.All(d => d.HasValue && double.IsFinite(d.Value)));
            int istart = smValues.IndexOf(prev);
            var next = smValues.Skip(index + 1).FirstOrDefault(v => v.Item2.All(d => d.HasValue && double.IsFinite(d.Value)));
            int iend = smValues.IndexOf(next);
            if (prev.Item1 != default && next.Item1 != default)
            {
                // The timestamp is spaced from prev by period milliseconds per row: with period
                // 1000, prev at index 3 at 10:00:00 and the hole at index 5, it gives 10:00:02.
                hole.Item1 = prev.Item1.AddMilliseconds(period * (index - istart));
                // A slot keeps its own value only if it is a normal double, so null, NaN, infinity
                // and also 0 are replaced by the mean of the neighbours; prev 40 and next 50 give
                // 45. The width follows prev.
                hole.Item2 = prev.Item2.Select((v, i) => (hole.Item2[i].HasValue && double.IsNormal(hole.Item2[i].Value) ? hole.Item2[i].Value : (prev.Item2[i].Value + next.Item2[i].Value) / 2.0)).Select(v => (double?)v).ToArray();
            }
            else if (prev.Item1 != default)
            {
                hole.Item1 = prev.Item1.AddMilliseconds(period * (index - istart));
                // With no later complete row, each bad slot copies the value from prev.
                hole.Item2 = prev.Item2.Select((v, i) => hole.Item2[i].HasValue && double.IsNormal(hole.Item2[i].Value) ? (double?)hole.Item2[i].Value : prev.Item2[i].Value).ToArray();
            }
            else if (next.Item1 != default)
            {
                // With no earlier complete row, the timestamp steps back from next: next at index
                // 4, the hole at index 2 and period 500 give next minus 1000 ms. Bad slots copy
                // next.
                hole.Item1 = next.Item1.AddMilliseconds(-period * (iend - index));
                hole.Item2 = next.Item2.Select((v, i) => hole.Item2[i].HasValue && double.IsNormal(hole.Item2[i].Value) ? (double?)hole.Item2[i].Value : next.Item2[i].Value).ToArray();
            }
            Array.Copy(hole.Item2, smValues[index].Item2, Math.Min(hole.Item2.Length, smValues[index].Item2.Length));
        }

        /// <summary>
        /// Builds an octave or third-octave spectrum document from its config, stores it under the
        /// id from GetOctaveId, and adds a reference carrying the CloudMeasureId to refList. It
        /// returns the rows as arrays after passing them through SetEmptyBands. With null or empty
        /// values nothing is stored, and the tuple holds a null doc, an empty id and null values.
        /// </summary>
        private static (MeasureDoc omdoc, string id, List<(DateTime, double?[])> values) InsertNewOctave(IDocumentSession session, List<MeasureRef> refList, OctaveMeasureConfig omc, string? name, List<(DateTime, List<double?>)> octaveValues, string docName, Dl5 dl5, bool third = false)
        {
            (MeasureDoc?, string, List<(DateTime, double?[])>?) ret = new(null, string.Empty, null);
            if (octaveValues?.Count > 0)
            {
                OctaveMeasureDoc smDoc = new()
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
                    bands = omc.bands.Select(s =>
                    {
                        // Band labels are parsed with the current culture, so '.' is first swapped
                        // for that culture's decimal separator; a trailing "k" multiplies by 1000,
                        // so "2.5k" becomes 2500 and "31.5" stays 31.5.
                        string part = s.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                        int m = 1;
                        if (s.EndsWith("k"))
                        {
                            part = part.Replace("k", "");
                            m = 1000;
                        }
                        return double.Parse(part) * m;
                    }).ToList(),
                    period = omc.period,
                    Third = third,
                    classe = omc.classe,
                    size = omc.size,
                    type = omc.type,
                    parameter = omc.label ?? name ?? omc.measureId,
                    integration = omc.integration,
                    band_number = omc.band_number,
                    band_start = omc.band_start,
                    band_step = omc.band_step,
                    CloudLabel = omc.label ?? name ?? omc.measureId,
                    MeasurementType = omc.MeasurementType,
                    MeasurementStep = omc.MeasurementStep,
                };
                var idNameDataset = GetOctaveId(smDoc, docName);
                ret.Item1 = smDoc;
                ret.Item2 = idNameDataset.Item3;
                session.Store(smDoc, idNameDataset.Item3);
                ret.Item3 = octaveValues.Select(v => (v.Item1, v.Item2.ToArray())).ToList();
                ret.Item3 = smDoc.SetEmptyBands(ret.Item3);
                refList.Add(new MeasureRef() { Id = idNameDataset.Item3, CloudMeasureId = omc.CloudMeasureId });
            }
            return ret;
        }

        /// <summary>
        /// Returns a list with the same length and order as values, with each entry that is
        /// infinite, above 200 or NaN replaced by 0; NaN fails the &lt;= 200 test. For example,
        /// [45, 250, +∞] becomes [45, 0, 0].
        /// </summary>
        private static List<double> GetAcceptableValues(List<double> values)
        {
            List<double> acceptableValues = new List<double>();
            foreach (double value in values)
            {
                if (!double.IsInfinity(value) && value <= 200)
                {
                    acceptableValues.Add(value);
                }
                else
                {
                    acceptableValues.Add(0);
                }
            }
            return acceptableValues;
        }

        /// <summary>
        /// For each project document, stores the queued new measures that are not yet in the
        /// database and saves them. It then writes their time series, repoints the references to
        /// them and empties the queue. A queued measure whose id already exists is skipped
        /// entirely, but it is still cleared from the queue.
        /// </summary>
        private static void AddNuoveMisure(IDocumentSession session, Project project)
        {
            foreach (var doc in project.Documents)
            {
                List<(string oldId, MeasureDoc doc, TimeHistory values)> newRefs = new();
                foreach (var nm in doc.NuoveMisure)
                {
                    var another = session.Load<MeasureDoc>(nm.Item1.Id);
                    if (another == null)
                    {
                        session.Store(nm.Item1);
                        newRefs.Add((nm.Item1.Id, nm.Item1, nm.Item2));
                    }
                }
                SaveChanges(session);
                foreach (var misuraRef in newRefs)
                {
                    // The series is named after the parameter, or after measureId when the
                    // parameter is null. The points stay pending in the session, while the
                    // read-only flags are sent to the server at once.
                    AddTimeSerie(session, misuraRef.values.SelectAllValues(), misuraRef.doc.Id, misuraRef.doc.parameter ?? misuraRef.doc.measureId, misuraRef.doc.period);
                    MeasureRef? m;
                    // In each of these document lists, only the first reference whose id equals
                    // oldId is repointed.
                    m = doc.SingleMeasures.FirstOrDefault(m => m.Id == misuraRef.oldId);
                    if (m != null)
                    {
                        m.Id = misuraRef.doc.Id;
                    }
                    m = doc.ReportMeasures.FirstOrDefault(m => m.Id == misuraRef.oldId);
                    if (m != null)
                    {
                        m.Id = misuraRef.doc.Id;
                    }
                    m = doc.thirdOctaveMeasures.FirstOrDefault(m => m.Id == misuraRef.oldId);
                    if (m != null)
                    {
                        m.Id = misuraRef.doc.Id;
                    }
                    m = doc.octaveMeasures.FirstOrDefault(m => m.Id == misuraRef.oldId);
                    if (m != null)
                    {
                        m.Id = misuraRef.doc.Id;
                    }
                    m = doc.MisurePerPeriodo.FirstOrDefault(m => m.Id == misuraRef.oldId);
                    if (m != null)
                    {
                        m.Id = misuraRef.doc.Id;
                    }
                    foreach (var v in project.Viste)
                    {
                        // Views and DettaglioMisure match by prefix, so an id that merely starts
                        // with oldId is also repointed, again only the first match per view.
                        m = v.MisureAssociate.FirstOrDefault(ma => ma.Id.StartsWith(misuraRef.oldId));
                        if (m != null)
                        {
                            m.Id = misuraRef.doc.Id;
                        }
                    }
                    m = doc.DettaglioMisure.FirstOrDefault(d => d.Id.StartsWith(misuraRef.oldId));
                    if (m != null)
                    {
                        m.Id = misuraRef.doc.Id;
                    }
                }
                doc.NuoveMisure.Clear();
            }
        }

        /// <summary>
        /// For each document, a queued spectrum with no stored document goes to InsertNuovoSpettro,
        /// while one already stored gets its rows appended as series named by measureId. The queue
        /// is emptied afterwards either way.
        /// </summary>
        private static void SetNuoviSpettri(IDocumentSession session, Project project)
        {
            foreach (var doc in project.Documents)
            {
                foreach (var ns in doc.NuoviSpettri)
                {
                    var another = session.Load<OctaveMeasureDoc>(ns.Item1.Id);
                    if (another == null)
                    {
                        InsertNuovoSpettro(session, doc, project, ns);
                    }
                    else
                    {
                        AddTimeSerie(session, ns.Item2.SelectAllValues(), ns.Item1.Id, ns.Item1.measureId, ns.Item1.period);
                    }
                }
                doc.NuoviSpettri.Clear();
            }

        }

        /// <summary>
        /// Replaces the whole spectrum series under measureId itself, not split into parts: Delete
        /// with no range removes all its entries, then each row is appended and the session is
        /// saved.
        /// </summary>
        private static void SetSpettroTimeSerie(IDocumentSession session, (OctaveMeasureDoc omd, TimeHistory values) ns)
        {
            var tsf = session.TimeSeriesFor(ns.omd.Id, ns.omd.measureId);
            tsf.Delete();
            for (int i = 0; i < ns.values.Count; i++)
            {
                tsf.Append(ns.values.Timestamps[i], ns.values.Values[i]);
            }
            session.SaveChanges();
        }

        /// <summary>
        /// Stores a new spectrum only if one of the document's third-octave or octave references
        /// has its id; otherwise it does nothing. After saving the document and writing the series,
        /// it records the id pair in MeasureIdRef and repoints matching references in views and in
        /// the building's measure position.
        /// </summary>
        private static void InsertNuovoSpettro(IDocumentSession session, Document doc, Project project, (OctaveMeasureDoc omd, TimeHistory values) ns)
        {
            MeasureRef? mr = doc.thirdOctaveMeasures.FirstOrDefault(o => o.Id == ns.omd.Id);
            if (mr == null)
            {
                mr = doc.octaveMeasures.FirstOrDefault(o => o.Id == ns.omd.Id);
            }
            if (mr != null)
            {
                session.Store(ns.omd);
                session.SaveChanges();
                List<(DateTime, double?[])> timeHistory = new();
                for (int i = 0; i < ns.values.Count; i++)
                {
                    // The values are cast to nullable so the rows match the shape AddTimeSerie
                    // takes.
                    timeHistory.Add((ns.values.Timestamps[i], ns.values.Values[i].Cast<double?>().ToArray()));
                }
                AddTimeSerie(session, timeHistory, ns.omd.Id, ns.omd.measureId, ns.omd.period);
                string oldId = mr.Id;
                mr.Id = ns.omd.Id;
                doc.MeasureIdRef.Add(oldId, mr.Id);
                foreach (var vista in project.Viste)
                {
                    // Views match exactly here, unlike the prefix match in AddNuoveMisure.
                    var mref = vista.MisureAssociate.FirstOrDefault(maref => maref.Id == oldId);
                    if (mref != null)
                    {
                        mref.Id = mr.Id;
                    }
                }
                // Only a building element that is a MisurePosizione is searched; any other element
                // type, or no element, leaves misurapos null.
                MeasureRef? misurapos = (project.Building.GetElementById(oldId) as MisurePosizione)?.MisureRef.FirstOrDefault(mr => mr.Id == oldId);
                if (misurapos != null)
                {
                    misurapos.Id = mr.Id;
                }
            }
        }

        /// <summary>
        /// Writes pending impulse repetitions into their series and creates the reference on the
        /// first write. It then drops the repetitions from the document whenever Impulsi exists, so
        /// the document keeps only the reference.
        /// </summary>
        private static void SetImpulsi(IDocumentSession session, Document d)
        {
            if (d.Impulsi?.Ripetizioni?.Count > 0)
            {
                // A null id returned by the writer becomes an empty string.
                var impulso = InsertNewRipetizioniImpulsi(session, d.Impulsi.Ripetizioni, d.Impulsi.RipetizioniRef?.Id) ?? string.Empty;
                if (d.Impulsi.RipetizioniRef == null)
                {
                    d.Impulsi.RipetizioniRef = new MeasureRef() { Id = impulso, Name = NAME_SERIE_IMPULSE };
                }
            }
            if (d.Impulsi != null)
            {
                d.Impulsi.Ripetizioni = null;
            }
        }

        /// <summary>
        /// Acts only when sessionObj is an IDocumentSession; otherwise it returns id unchanged,
        /// which may be null. With no id, it stores a new measure document under a fresh GUID. It
        /// then clears the series and appends every repetition, leaving the save to the caller.
        /// </summary>
        private static string InsertNewRipetizioniImpulsi(object? sessionObj, TimeHistory ripetizioni, string? id)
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
                            MeasureDoc dMeasure = new()
                            {
                                name = NAME_SERIE_IMPULSE
                            };
                            session.Store(dMeasure, id);
                        }
                        var tsf = session.TimeSeriesFor(id, NAME_SERIE_IMPULSE);
                        // Deleting first makes each call replace the earlier repetitions instead
                        // of adding to them.
                        tsf.Delete();
                        for (int i = 0; i < ripetizioni.Count; i++)
                        {
                            tsf.Append(ripetizioni.Timestamps[i], ripetizioni.Values[i]);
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
        /// Removes the project's deleted tables first. Then, for each report source, it deletes
        /// that source's stored tables before storing them again, so the tables are replaced rather
        /// than merged.
        /// </summary>
        private static void SetReportTables(string projectId, List<Report> reports)
        {
            RemoveDeletedTables(projectId);
            foreach (var r in reports)
            {
                foreach (var rs in r.ReportSorgenti)
                {
                    DeleteTables(projectId, rs);
                    StoreTables(projectId, rs);
                }
            }
        }
    }
}
