/*
 * Exposes static project operations that mostly forward to TimeSerie: creating a project and
 * loading its DL5 data, listing, saving, duplicating, removing, exporting and importing projects,
 * reading measure documents and clearing statistical analyses. Most methods log begin and end and
 * turn exceptions into a default result such as an empty id, false, an empty list or default(T).
 * RemoveProject, ClearStatisiche and the plain pass-through methods let exceptions reach the
 * caller. ClearStatisiche opens and closes its own session, while GetMeasureDoc can reuse one
 * passed in.
 */
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using Raven.Client.Documents.Operations.TimeSeries;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;

namespace MiriLia.NsModules
{
    public class ProjectManager : BaseLogged
    {
        #region METODI PUBBLICI

        /// <summary>
        /// Crea un nuovo proggeto a partire dai dati inseriti nella classe Project
        /// </summary>
        /// <param name="project"></param>
        /// <param name="jsonDl5"/>
        /// <returns>Restituisce l'Id del progetto creato</returns>
        public static string NewProject(Project project, List<Dl5> jsonDl5)
        {
            log.Debug("Begin");
            // Stays empty when CreateProject throws, which is how callers see failure; if a later
            // DL5 load throws, the new id is still returned and the remaining files are not
            // loaded.
            string id = string.Empty;
            try
            {
                id = TimeSerie.CreateProject(project);
                // A null or empty list skips loading and only creates the project.
                if (jsonDl5?.Count > 0)
                {
                    foreach (Dl5 json in jsonDl5)
                    {
                        // Each DL5 is attached to the new project under its own name.
                        TimeSerie.LoadDl5(id, json.name, json);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            log.Debug("End - " + id);
            return id;
        }

        public static Project LoadProject(string idProject)
        {
            return TimeSerie.LoadProject(idProject);
        }

        /// <summary>
        /// Carica tutti i progetti ancora non cancellati
        /// </summary>
        public static System.Collections.Generic.IList<Project> GetAllProjects(bool isEnabled)
        {
            log.Debug("Begin");
            List<Project> projects = new List<Project>();
            try
            {
                var allProjexts = TimeSerie.GetAllProjects();
                log.Debug($"all: {allProjexts?.Count ?? 0}");
                log.Debug($"IsEnabled= {isEnabled}");
                // When isEnabled is false only demo projects are returned; a null result from
                // TimeSerie throws here, is logged, and leaves the empty list as the result.
                projects = isEnabled ? allProjexts.ToList() : allProjexts.Where(p => p.IsDemo == true).ToList();
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            log.Debug("End - " + projects.Count.ToString());
            return projects;
        }

        public static bool SaveProject(Project project)
        {
            log.Debug("Begin");
            bool returnValue = false;
            try
            {
                TimeSerie.SaveProject(project, true, null);
                // Set only after SaveProject returns, so false means the save threw.
                returnValue = true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            log.Debug("End");
            return returnValue;
        }

        public static bool DuplicaProgetto(string projectId, Project project)
        {
            log.Debug("Begin");
            bool returnValue = false;
            try
            {
                TimeSerie.DuplicaProgetto(projectId, project);
                returnValue = true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            log.Debug("End");
            return returnValue;
        }
        /// <summary>
        /// Cancella il progetto indicato
        /// </summary>
        public static void RemoveProject(Project project)
        {
            try
            {
                TimeSerie.RemoveProject(project);
            }
            catch (Exception)
            {
                // Unlike the methods above, a failure here reaches the caller.
                throw;
            }
        }

        // Restituisce l'oggetto che contiene la MEISURA
        public static T GetMeasureDoc<T>(string id, object session = null)
        {
            log.Debug("Begin");
            T doc;
            doc = default(T);
            try
            {
                // A caller-supplied Raven session is reused for the load; any other value, null
                // included, goes through the overload without a session, and on failure default(T)
                // is returned.
                if (session is Raven.Client.Documents.Session.IDocumentSession m_Session)
                {
                    doc = TimeSerie.GetDocMisura<T>(id, m_Session);
                }
                else
                {
                    doc = TimeSerie.GetDocMisura<T>(id);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            log.Debug("End");
            return doc;
        }

        public static void ClearStatisiche(IEnumerable<AnalisiStatistica> analisi)
        {
            var m_Session = TimeSerie.OpenSession();
            try
            {
                foreach (var item in analisi)
                {
                    // Each of the three statistic ids is removed only when set, and then the
                    // analysis itself is removed.
                    if (!string.IsNullOrEmpty(item.IdDistribuzione))
                    {
                        TimeSerie.RemoveStatistica(m_Session, item, item.IdDistribuzione);
                    }

                    if (!string.IsNullOrEmpty(item.IdProbabilitàCumulativa))
                    {
                        TimeSerie.RemoveStatistica(m_Session, item, item.IdProbabilitàCumulativa);
                    }
                    if (!string.IsNullOrEmpty(item.IdPercentili))
                    {
                        TimeSerie.RemoveStatistica(m_Session, item, item.IdPercentili);
                    }
                    TimeSerie.RemoveAnalisi(m_Session, item.Id);
                }
                // Removals are saved once after the loop; if any removal throws, SaveChanges is
                // skipped, the finally block still closes the session and the exception reaches
                // the caller.
                TimeSerie.SaveChanges(m_Session);
            }
            finally
            {
                TimeSerie.CloseSession(m_Session);
            }
        }

        public static string ExportProject(Project project)
        {
            return TimeSerie.ExportProject(project);
        }

        public static string ImportProject(string folder)
        {
            return TimeSerie.ImportProject(folder);
        }
        #endregion METODI PUBBLICI
    }

}
