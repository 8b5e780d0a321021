/*
 * Converts DODL measurement files into Ns1 dl5 files. ConvertAll collects matching .DODL files per
 * folder and passes each to ToDl5, which reads the parser folder and report list from the assembly
 * config. GetDl5FromDodlFile then has ParseLocalFile run an external npm parser into a temporary
 * folder of JSON, loads the first JSON into a Dl5, and builds or extends an Ns1Dl5. Files with the
 * same name across folders share one Ns1Dl5, and each is saved after all folders are done. ToDl5
 * must set _localParserFolder and _reports before the later steps read them.
 */
using MiriLia.RavenDb.Entities;
using MiriLia.NsModules;
using MiriLia.NsUtility;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using NsUtility;
using MiriLia.NsModules.Legacy;
using MiriLia.NsModules.Ns1;

namespace Galdetix.Ns1.Dodl2Dl5
{
    public class Converter : BaseLogged
    {
        /// <summary>
        /// Relative to the executing assembly's folder; used when the LocalParserFolder app setting
        /// is empty or absent.
        /// </summary>
        private const string LOCALPARSER_FOLDER = @"LocalParser\file-parser";
        private string _localParserFolder = string.Empty;
        private List<string> _reports = new List<string>();
        private List<string> _files = new List<string>();
        List<string> _folders = new List<string>();
        string _destinationFolder = string.Empty;
        string _destinationFile = string.Empty;

        public Converter(List<string> folders, List<string> files, string destinationFile, string destinationFolder)
        {
            this._folders = folders;
            // Names are lowercased so the match against lowercased file names ignores case; an
            // empty list falls back to converting only files named history.
            this._files = files.Select(f => f.ToLower()).ToList();
            if (_files.Count == 0)
            {
                this._files = new List<string> { "history" };
            }
            this._destinationFolder = destinationFolder;
            if (string.IsNullOrEmpty(this._destinationFolder) && !string.IsNullOrEmpty(destinationFile))
            {
                // Path.GetDirectoryName returns an empty string, not null, for a bare file name
                // such as out.dl5, so the first folder's parent is used only when it returns null,
                // as for a root path.
                this._destinationFolder = Path.GetDirectoryName(destinationFile) ?? Path.GetDirectoryName(_folders[0]) ?? string.Empty;
            }
            this._destinationFile = destinationFile;
        }
        public int ConvertAll()
        {
            Log.Debug("Begin");
            int err = 0;
            try
            {
                var allDodls = new List<(string folderName, List<string> files)>();
                foreach (var folder in _folders)
                {
                    // Missing folders are skipped without error. The search is recursive and keeps
                    // files whose lowercased base name is in _files; the folder's last path
                    // segment becomes the section name.
                    if (Directory.Exists(folder))
                    {
                        var filesToConvert = Directory.GetFiles(folder, "*.DODL", SearchOption.AllDirectories)
                            .Where(f => _files.Contains(Path.GetFileNameWithoutExtension(f).ToLower()));
                        allDodls.Add((Path.GetFileName(folder), filesToConvert.ToList()));
                    }
                }

                var dl5s = new Dictionary<string, Ns1Dl5>();
                foreach (var dodl in allDodls)
                {
                    foreach (string fileName in dodl.files)
                    {
                        string fileNameNoExt = Path.GetFileNameWithoutExtension(fileName).ToLower();
                        Log.Info($"Converting file {fileName}");
                        // Files sharing a name across folders accumulate into one Ns1Dl5 as
                        // successive sections. A failed conversion keeps the sections accumulated
                        // so far for that name.
                        dl5s[fileNameNoExt] = ToDl5(fileName, dodl.folderName, dl5s.GetValueOrDefault(fileNameNoExt)) ?? dl5s.GetValueOrDefault(fileNameNoExt);
                    }
                }

                foreach (var fileName in dl5s.Keys)
                {
                    // With a destination file every name would go to the same path, so only the
                    // first entry the dictionary enumerates is written; otherwise each name gets
                    // its own file in the destination folder, e.g. history.dl5.
                    string saveFile = this._destinationFile;
                    if (string.IsNullOrEmpty(saveFile))
                    {
                        saveFile = Path.Combine(this._destinationFolder, fileName + ".dl5");
                    }
                    dl5s[fileName]?.Save(saveFile);
                    Log.Info($"Saved file {saveFile}");
                    if (!string.IsNullOrEmpty(this._destinationFile))
                    {
                        // Only 1 dodl is converted to Ns1 one
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error in ConvertAll", ex);
                // Returns 0 on success and the exception's HResult otherwise; per-file conversion
                // failures are absorbed in ToDl5 and do not reach here.
                err = ex.HResult;
            }
            return err;
        }

        /// <summary>
        /// Convert dodl to Ns1 dl5
        /// </summary>
        public Ns1Dl5? ToDl5(string srcFileName, string sectionName, Ns1Dl5? existingDl5)
        {
            // Returns null on any failure, after logging Error exceptions as warnings and others
            // as errors, so one bad file does not stop the batch.
            Ns1Dl5? ret = null;
            try
            {
                if (!File.Exists(srcFileName) || string.IsNullOrEmpty(srcFileName))
                {
                    throw new Error(Errors.SourceFileNotFound, srcFileName);
                }
                // Settings are re-read on every call; with no setting the default is the assembly
                // folder plus LOCALPARSER_FOLDER.
                _localParserFolder = Configurator.GetAssemblyAppSetting("LocalParserFolder");
                if (string.IsNullOrEmpty(_localParserFolder))
                {
                    string currentLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                    if (!string.IsNullOrEmpty(currentLocation))
                    {
                        _localParserFolder = Path.Combine(currentLocation, LOCALPARSER_FOLDER);
                    }
                }
                if (string.IsNullOrEmpty(_localParserFolder))
                {
                    throw new Error(Errors.LocalParserNotFound);
                }
                var reportsConf = Configurator.GetAssemblyAppSetting("Reports");
                // Entries are trimmed but not lowercased, while GetSlm compares them with
                // lowercased labels, so only lower-case names match; without the setting the
                // previous list is kept.
                if (!string.IsNullOrEmpty(reportsConf))
                {
                    _reports = reportsConf.Split(';').Select(r => r.Trim()).ToList();
                }

                ret = GetDl5FromDodlFile(srcFileName, sectionName, existingDl5);
                if (ret == null)
                {
                    throw new Error(Errors.ConversionError);
                }
            }
            catch (Error ex)
            {
                Log.Warn(ex.Message);
                ret = null;
            }
            catch (Exception ex)
            {
                ret = null;
                Log.Error(ex);
            }
            return ret;
        }

        /// <summary>
        /// Convert a whole DODL folder / .dodl file into Ns1 Dl5 format
        /// </summary>
        /// <exception cref="Error">Local parsing failed.</exception>
        private Ns1Dl5? GetDl5FromDodlFile(string srcFileName, string sectionName, Ns1Dl5? existingDl5)
        {
            Log.Debug("Begin");
            // Starting from existingDl5 means an append returns the same instance that was passed
            // in, now holding one more section.
            Ns1Dl5? ret = existingDl5;
            string newFolderPath = string.Empty;
            try
            {
                var jsonFiles = ParseLocalFile(srcFileName, out newFolderPath);
                if (jsonFiles.Length == 0)
                {
                    throw new Error(Errors.LocalParsingFailed, srcFileName);
                }
                // Only jsonFiles[0] is loaded; any other files the parser produced are ignored.
                Dl5? dl5 = new NoiseStudioConnection((NoiseStudioUser?)null).InitializeDl5(jsonFiles[0]);
                if (dl5 == null)
                {
                    throw new Error(Errors.InitializeDl5Failed, srcFileName);
                }
                if (existingDl5 == null)
                {
                    ret = new Ns1Dl5(dl5, _reports, sectionName);
                }
                else
                {
                    existingDl5.AppendFromDodl(dl5, _reports, sectionName);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
            finally
            {
                try
                {
                    // Removes the temporary parser output even when conversion fails; for a JSON
                    // input newFolderPath stays empty, so the source file is never touched. A
                    // failed delete is only logged so it cannot replace the result or the original
                    // exception.
                    if (!string.IsNullOrEmpty(newFolderPath) && Directory.Exists(newFolderPath))
                    {
                        Directory.Delete(newFolderPath, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn(ex.Message);
                }
            }

            return ret;
        }

        private string[] ParseLocalFile(string file, out string newFolderPath)
        {
            Log.Debug($"Begin - file: {file}");
            var ret = new string[0];
            newFolderPath = string.Empty;
            try
            {
                // A JSON input is taken as already parsed and returned as the only result, with no
                // temporary folder.
                if (string.Equals(Path.GetExtension(file), ".JSON", StringComparison.OrdinalIgnoreCase))
                {
                    Array.Resize(ref ret, 1);
                    ret[0] = file;
                    return ret;
                }
                string? exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(exePath) && !string.IsNullOrEmpty(_localParserFolder))
                {
                    // Path.Combine returns _localParserFolder unchanged when it is absolute, as
                    // the default is; a relative setting resolves against the assembly folder.
                    string localParserProgram = Path.Combine(exePath, _localParserFolder);
                    string tempFolder = Path.GetTempPath();
                    string guid = Guid.NewGuid().ToString();
                    // A new GUID-named folder under the system temp path keeps each run's JSON
                    // output apart; the caller deletes it afterwards.
                    newFolderPath = Path.Combine(tempFolder, guid);
                    Directory.CreateDirectory(newFolderPath);
                    // Double quotes in the path are backslash-escaped because the path is wrapped
                    // in quotes on the npm command line.
                    string safeFile = file.Replace("\"", "\\\"");
                    Facility.ShellExecute("npm", $"run local -- --input=\"{safeFile}\" --output=\"{newFolderPath}\" --timezone=\"Europe/Rome\"", localParserProgram, true, false, true);
                }

                ret = Directory.GetFiles(newFolderPath, "*.json");
            }
            catch (Exception ex)
            {
                // Any failure, including the external run, yields an empty array, which the caller
                // turns into LocalParsingFailed.
                Log.Error(ex);
            }
            return ret;
        }
    }
}
