/*
 * Connects a logged-in user to a sound-measurement GraphQL service and to a local file parser, and
 * turns downloaded or parsed sessions into Dl5 measurement objects. DownloadMisura chooses a page
 * size and a session property from the measure kind, fixes the time window, and hands off to
 * DownloadChunked. DownloadChunked runs a background loop that queries one time window at a time;
 * a continuation merges each chunk's values into the Dl5 held in Misurazioni under a misura id.
 * The loop moves forward using the last timestamp the continuation saw, and it signals
 * SoundSessionDownloaded when it stops. Local files take another path: ParseLocalFile returns JSON
 * files, running an npm parser into temp folders that DeleteTemporaryFolders removes later, and
 * InitializeDl5 maps each JSON file to a Dl5. These calls change shared state (DateStart, DateEnd,
 * FirstMeasureTs, TimeZoneId), so the order in which they run matters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MiriLia.NsModules.Legacy;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using GraphQL;
using log4net;
using Newtonsoft.Json;
using NodaTime.TimeZones;
using Convert = System.Convert;
using NoiseStudioUser = global::NsUtility.NoiseStudioUser;

namespace MiriLia.NsModules;

public partial class NoiseStudioConnection : BaseLogged
{
    /// <summary>
    /// Page sizes sent as "take" in each chunk query. DownloadMisura picks one per measure kind,
    /// and MAX_POINT is the default for kinds it does not list.
    /// </summary>
    public const int MAX_POINT = 4000;
    public const int MAX_POINT_SINGLEMEASURE = 30000;
    public const int MAX_POINT_SAMPLESINGLEMEASURE = 1000;
    public const int MAX_POINT_SAMPLEOCTAVEMEASURE = 1000;

    /// <summary>
    /// Kind strings that DownloadMisura matches against category.kind. Each one maps to a property
    /// name that DownloadChunked reads through reflection.
    /// </summary>
    public const string SoundTimeSingleMeasure = "SoundTimeSingleMeasure";
    public const string SoundTimeThirdOctaveMeasure = "SoundTimeThirdOctaveMeasure";
    public const string SoundTimeOctaveMeasure = "SoundTimeOctaveMeasure";
    public const string SoundSampleSingleMeasure = "SoundSampleSingleMeasure";
    public const string SoundSampleThirdOctaveMeasure = "SoundSampleThirdOctaveMeasure";
    public const string SoundSampleOctaveMeasure = "SoundSampleOctaveMeasure";
    public const string SoundTimeSeries = "SoundTimeSeries";
    public const string SoundEventSingleMeasure = "SoundEventSingleMeasure";
    public const string SoundEventThirdOctaveMeasure = "SoundEventThirdOctaveMeasure";
    public const string SoundEventStatisticsMeasure = "SoundEventStatisticsMeasure";
    public const string SoundTimeFFTMeasure = "SoundTimeFFTMeasure";
    public const string SoundTimeStatisticsMeasure = "SoundTimeStatisticsMeasure";
    /// <summary>
    /// JSON clone of the first chunk seen by a "soundTimeSeries" download. While it is null, the
    /// next such chunk is treated as the first and records firstMisuraId; once set, it stays set.
    /// </summary>
    private SoundSession _downloadedSession = null;

    /// <summary>
    /// ResetQueries empties this list.
    /// </summary>
    private List<string> _execQuery = new();

    private Dictionary<string, List<object>> _taskParameters = new();

    /// <summary>
    /// Chunk sessions for time-series downloads, keyed by misura id. An entry is stored under the
    /// first misura id only when the series data collected so far is not empty.
    /// </summary>
    private Dictionary<string, SoundSession> _sessionChunks = new();
    /// <summary>
    /// Set when a chunked download loop ends, when its task finishes in any state, or when a
    /// response has no viewer. As an AutoResetEvent, each Set releases one waiting thread and then
    /// resets itself.
    /// </summary>
    public AutoResetEvent SoundSessionDownloaded { get; set; } = new(false);

    private string _timeZoneId = string.Empty;

    /// <summary>
    /// Downloaded measurements keyed by the id from GetMisuraId. It is concurrent because the
    /// download continuation runs on thread-pool threads while other code reads it.
    /// </summary>
    public ConcurrentDictionary<string, Dl5> Misurazioni { get; set; } = new();

    public NoiseStudioConnection(NoiseStudioUser user)
    {
        this.LoggedUser = user;
    }

    private object lockMeasureAdd = new();

    /// <summary>
    /// Time of the earliest measurement. DownloadChunked seeds it from the window start while it
    /// still has 0 ticks, and each handled chunk type then replaces it with that chunk's first
    /// value.
    /// </summary>
    public DateTime FirstMeasureTs { get; set; }

    /// <summary>
    /// Window of the next download. DownloadMisura may overwrite both ends with the workspace
    /// creation time and one minute after it, and DownloadChunked re-reads DateEnd on every pass of
    /// its loop.
    /// </summary>
    public DateTime DateStart { get; set; }

    public DateTime DateEnd { get; set; }

    /// <summary>
    /// Updated after each chunk to the time elapsed from FirstMeasureTs to now.
    /// </summary>
    public TimeSpan DurataComplessiva { get; set; }

    /// <summary>
    /// Holds an IANA zone id; setting it also sets TimeZone. For example, "Europe/Rome" is looked
    /// up in NodaTime's TZDB-to-Windows map and the matching Windows zone is loaded. An empty or
    /// unknown id throws during the lookup. The catch then keeps the current TimeZone, or Local if
    /// none was set, and rewrites the stored id to that zone's Windows Id, so the getter can return
    /// a different string than the one that was set.
    /// </summary>
    public string TimeZoneId
    {
        get => _timeZoneId;

        set
        {
            _timeZoneId = value;

            try
            {
                TimeZone = System.TimeZoneInfo.FindSystemTimeZoneById(TzdbDateTimeZoneSource.Default
                    .TzdbToWindowsIds[_timeZoneId]);
            }
            catch (Exception ex)
            {
                if (TimeZone == null)
                    TimeZone = System.TimeZoneInfo.Local;
                _timeZoneId = TimeZone.Id;
            }
        }
    }

    public TimeZoneInfo TimeZone { get; set; }
    public SoundSession? SelectedSession { get; set; }


    public List<SoundMeasure>? SoundMeasureCategory { get; set; }

    public Workspace SelectedWorkspace { get; set; }

    public NoiseStudioUser? LoggedUser { get; set; }

    public MeasureType MeasureType { get; set; }
    public string SourcePosition { get; set; }

    /// <summary>
    /// Deletes every temp folder registered by ParseLocalFile, logging each failure and moving on.
    /// It then clears the whole list, so a folder that could not be deleted is not tried again.
    /// </summary>
    public void DeleteTemporaryFolders()
    {
        foreach (var folderPath in _folderToDelete)
        {
            try
            {
                if (Directory.Exists(folderPath))
                    Directory.Delete(folderPath, true);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        _folderToDelete.Clear();
    }

    public void ResetQueries()
    {
        _execQuery.Clear();
    }


    /// <summary>
    /// Builds the Misurazioni key as category id, start and end joined by underscores, for example
    /// "abc_100_200". A null category gives "_100_200", because null concatenates as an empty
    /// string.
    /// </summary>
    public static string GetMisuraId(long filterDateStart, long filterDateEnd, SoundMeasure? category)
    {
        return category?.id + "_" + filterDateStart + "_" + filterDateEnd;
    }

    /// <summary>
    /// Same shape as GetMisuraId but built from the session id, for example "s1_100_200".
    /// </summary>
    public static string GetSessionId(SoundSession? selectedSession, long filterDateStart, long filterDateEnd)
    {
        return selectedSession?.id + "_" + filterDateStart + "_" + filterDateEnd;
    }

    /// <summary>
    /// Reverses GetSessionId by returning the text before the first underscore, so "s1_100_200"
    /// gives "s1". An id with no underscore, or one that starts with an underscore (index 0), comes
    /// back unchanged.
    /// </summary>
    public static string TempIdToSessionId(string id)
    {
        var idpos = id.IndexOf('_');
        var item = id;

        if (idpos > 0)
        {
            item = id.Substring(0, idpos);
        }

        return item;
    }

    /// <summary>
    /// Returns true as soon as a download has been started, not when it finishes; callers wait on
    /// SoundSessionDownloaded for the end. It returns false with no side effects when category or
    /// SelectedWorkspace is null. fromFile only suppresses the TimestampDownloaded event.
    /// </summary>
    public bool DownloadMisura(SoundMeasure   category, int categoryIndex, SoundSession selectedSession,
        bool         fromFile = false)
    {
        var download = false;
        var pointlimit = MAX_POINT;
        var soundMeasure = string.Empty;
        if (category != null && SelectedWorkspace != null)
        {
            // Chooses the session property to read and the page size. A kind that is not listed
            // leaves soundMeasure empty and pointlimit at MAX_POINT.
            switch (category.kind)
            {
                case SoundTimeSingleMeasure:
                    pointlimit = MAX_POINT_SINGLEMEASURE;
                    soundMeasure = "timeSingleMeasures";
                    break;
                case SoundTimeThirdOctaveMeasure:
                    soundMeasure = "timeThirdOctaveMeasures";
                    break;
                case SoundTimeOctaveMeasure:
                    soundMeasure = "timeOctaveMeasures";
                    break;
                case SoundSampleSingleMeasure:
                    pointlimit = MAX_POINT_SAMPLESINGLEMEASURE;
                    // Sample single measures keep the caller's window unless it is empty. An empty
                    // window, where start equals end, becomes the first minute after the workspace
                    // was created.
                    if (DateStart == DateEnd)
                    {
                        DateStart = SelectedWorkspace.createdAt;
                        DateEnd   = DateStart.AddMinutes(1);
                    }

                    soundMeasure = "sampleSingleMeasures";
                    break;
                // These kinds always query the first minute after workspace creation and discard
                // any window the caller set. DateStart and DateEnd keep the changed values after
                // the call returns.
                case SoundSampleOctaveMeasure:
                    pointlimit = MAX_POINT_SAMPLEOCTAVEMEASURE;
                    DateStart = SelectedWorkspace.createdAt;
                    DateEnd   = DateStart.AddMinutes(1);
                    soundMeasure = "sampleOctaveMeasures";
                    break;
                case SoundSampleThirdOctaveMeasure:
                    pointlimit = MAX_POINT_SAMPLEOCTAVEMEASURE;
                    DateStart = SelectedWorkspace.createdAt;
                    DateEnd   = DateStart.AddMinutes(1);
                    soundMeasure = "sampleThirdOctaveMeasures";
                    break;
                case SoundTimeSeries:
                    pointlimit = MAX_POINT_SINGLEMEASURE;
                    DateStart = SelectedWorkspace.createdAt;
                    DateEnd   = DateStart.AddMinutes(1);
                    soundMeasure = "soundTimeSeries";
                    break;
                case SoundEventSingleMeasure:
                    pointlimit = MAX_POINT_SINGLEMEASURE;
                    soundMeasure = "eventSingleMeasures";
                    break;
                case SoundEventThirdOctaveMeasure:
                    pointlimit = MAX_POINT_SINGLEMEASURE;
                    soundMeasure = "eventThirdOctaveMeasures";
                    break;
                case SoundEventStatisticsMeasure:
                    pointlimit = MAX_POINT_SINGLEMEASURE;
                    soundMeasure = "eventStatisticsMeasures";
                    break;
                case SoundTimeFFTMeasure:
                    pointlimit = MAX_POINT;
                    soundMeasure = "timeFFTMeasures";
                    break;
                case SoundTimeStatisticsMeasure:
                    pointlimit = MAX_POINT;
                    soundMeasure = "timeStatisticsMeasures";
                    break;
            }

            // Both ends become Unix timestamps. startTimestamp is the cursor that DownloadChunked
            // moves forward chunk by chunk.
            var filterDateStart = DateStart.DateTimeToUnixTimeStamp();
            var filterDateEnd = DateEnd.DateTimeToUnixTimeStamp();
            var startTimestamp = filterDateStart;

            if (!fromFile)
            {
                // Reports the window length (end minus start, in timestamp units) together with
                // the category and both dates before the download begins.
                TimestampDownloaded?.Invoke(filterDateEnd - filterDateStart, category, DateStart, DateEnd);
            }

            // Both ids are built from the window as it stood before any chunk arrived.
            // DownloadChunked receives misuraId by value and rewrites its own copy through
            // SetMisuraId as chunks come in.
            var misuraId   = GetMisuraId(filterDateStart, filterDateEnd, category);
            var sessionId = GetSessionId(selectedSession, filterDateStart, filterDateEnd);

            Trace.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss,fff") + " start");

            DownloadChunked(category, soundMeasure, pointlimit, sessionId, selectedSession, startTimestamp, categoryIndex,
                            misuraId);
            download = true;
        }

        return download;
    }

    /// <summary>
    /// Uploads a file to a workspace and returns the conversion job id. It returns an empty string
    /// when the file does not exist, when the response is empty, or when the response has no job
    /// id.
    /// </summary>
    public string UploadFile(string filePath, string workspaceId, string token)
    {
        var jobId = string.Empty;
        if (File.Exists(filePath))
        {
            // The quotes are written pre-escaped (\") and the text ends with a "variables"
            // fragment where uploadfile is null, so the template is JSON string content rather
            // than a bare GraphQL document. The file name without its extension becomes
            // namePrefix, and the local zone id goes into timezone.
            var queryTemplate =
                "mutation uploadDL5($uploadfile: Upload!) { workspaceUploadFile( input: { id:\\\""
              + workspaceId
              + "\\\" namePrefix:\\\""
              + Path.GetFileNameWithoutExtension(filePath)
              + "\\\" timezone:\\\""
              + DateTimeExtension.GetLocalTimeZoneId()
              + "\\\" file:$uploadfile }) { jobId } }\" ,\"variables\":{\"uploadfile\":null}";
            var response = MiriLia.NsUtility.GraphQL.UploadFile(filePath, queryTemplate, LoggedUser?.Client.Url, token);
            if (!string.IsNullOrEmpty(response))
            {
                // Deserializes into the generated Mutation type. A missing link anywhere in Data,
                // workspaceUploadFile or jobId leaves jobId null, which the return turns into an
                // empty string.
                var resp = JsonConvert.DeserializeObject<GraphQLResponse<Mutation>>(response);
                jobId = resp?.Data?.workspaceUploadFile?.jobId;
                
            }
        }
        return jobId ?? string.Empty;
    }

    public async Task<List<SoundSessionsConvertJob>> GetWorkspaceJobs(string workspaceId)
    {
        // Lists the workspace's conversion jobs with their id, date, original file name and kind.
        // The workspace id is written directly into the query text.
        var response  = await MiriLia.NsUtility.GraphQL.SendGraphQLQuery<Query>("{viewer{workspace(id:\"" + workspaceId + "\"){soundSessionsConvertJobs {id date originalFilename kind }}}}", LoggedUser?.Client.Url, LoggedUser?.Token);
        // A null anywhere along viewer, workspace and jobs gives an empty list, so callers never
        // receive null.
        return response?.Data?.viewer?.workspace?.soundSessionsConvertJobs ?? new List<SoundSessionsConvertJob>();
    }


    /// <summary>
    /// Parses a local file into Dl5 objects, one for each JSON file that ParseLocalFile yields.
    /// Each Dl5 sets TimeZoneId from its own timezone before its value groups go to ConvertToLocal,
    /// so afterwards the property holds the last file's zone. An exception stops the loop, but
    /// files already parsed are still returned. The temp folder is left for DeleteTemporaryFolders
    /// to remove.
    /// </summary>
    public List<Dl5> LocalParsing(string file)
    {
        var newFolderPath = string.Empty;
        var misurazioni   = new List<Dl5>();

        try
        {
            var outputFiles = ParseLocalFile(file, out newFolderPath);
            foreach (var outputFile in outputFiles)
            {
                var               tmpDl5 = InitializeDl5(outputFile);
                if (tmpDl5 != null)
                {
                    // A null timezone becomes an empty string, which the setter treats as unknown,
                    // falling back to the current or local zone.
                    TimeZoneId = tmpDl5.timezone ?? string.Empty;
                    IMeasureValue[] values;
                    // Each group that is present (single, report, octave, third octave) is passed
                    // to ConvertToLocal; absent groups are skipped.
                    if (tmpDl5.singleMeasures != null)
                    {
                        values = tmpDl5.singleMeasures.values;
                        ConvertToLocal(values);
                    }
                    if (tmpDl5.reportMeasures != null)
                    {
                        values = tmpDl5.reportMeasures.values;
                        ConvertToLocal(values);
                    }
                    if (tmpDl5.octaveMeasures != null)
                    {
                        values = tmpDl5.octaveMeasures.values;
                        ConvertToLocal(values);
                    }
                    if (tmpDl5.thirdOctaveMeasures != null)
                    {
                        values = tmpDl5.thirdOctaveMeasures.values;
                        ConvertToLocal(values);
                    }
                    misurazioni.Add(tmpDl5);                
                }

            }      
        }
        catch (Exception ex)
        {
            log.Error(ex);
        }

        return misurazioni;
    }

    /// <summary>
    /// Parses a local file and deserializes only the first JSON output, as a time-series
    /// attachment. It returns null when the file does not exist, when no output was produced, or
    /// when parsing throws. It deletes its own temp folder in the finally block; the path also
    /// stays in the temp list, where the existence check turns the later delete into a no-op.
    /// </summary>
    public Dl5SoundTimeSerieValueAttachmentLocal? LocalParsingWav(string file)
    {
        log.Debug("Begin - file: " + file);
        string newFolderPath             = string.Empty;
        Dl5SoundTimeSerieValueAttachmentLocal? dl5SoundTimeSerieValueAttachment = null;

        try
        {
            if (File.Exists(file))
            {
                var outputFiles = ParseLocalFile(file, out newFolderPath);
                if (outputFiles != null && outputFiles.Length > 0)
                {
                    dl5SoundTimeSerieValueAttachment = JsonConvert.DeserializeObject<Dl5SoundTimeSerieValueAttachmentLocal>(File.ReadAllText(outputFiles[0]));
                }
            }
        }
        catch (Exception ex)
        {
            log.Error(ex);
        }
        finally
        {
            // Runs even after an exception. newFolderPath is empty for .json inputs, because they
            // get no temp folder.
            if (!string.IsNullOrEmpty(newFolderPath) && Directory.Exists(newFolderPath))
            {
                Directory.Delete(newFolderPath, true);
            }
        }

        log.Debug($"End");
        return dl5SoundTimeSerieValueAttachment;
    }

    /// <summary>
    /// Classifies a measurement from its tag text and falls back to its period. The checks run in
    /// order and a later match overrides an earlier one, so "BGN REC" becomes REJECTED_INTERVAL.
    /// The Contains checks are case-sensitive; only the exact "BKG" comparison ignores case, so
    /// "bkg" matches while "bgn" does not.
    /// </summary>
    public static MeasureType GetTypeFromNote(string? note, double period)
    {
        MeasureType type = MeasureType.UNDEFINED;
        if (!string.IsNullOrEmpty(note))
        {
            if (note.Contains("BGN") || note.Equals("BKG", StringComparison.InvariantCultureIgnoreCase))
                type = MeasureType.BACKGROUND;
            if (note.Contains("EMIT") || note.Contains("EMT"))
                type = MeasureType.SPECIFIC_EMITTENT;
            if (note.Contains("REC"))
                type = MeasureType.REJECTED_INTERVAL;
            if (note.Contains("REV"))
                type = MeasureType.REVERBERATION_TIME;
        }


        // When no tag matched, or the note is null or empty, the period decides; for example, a
        // period of 10 gives REVERBERATION_TIME.
        if (type == MeasureType.UNDEFINED)
        {
            type = GetMeasureType(period, type);
        }

        return type;
    }

    /// <summary>
    /// Returns REVERBERATION_TIME for a period above 0 and up to 31.25 inclusive, and def
    /// otherwise. For example, 31.25 gives REVERBERATION_TIME, while 0, a negative value or 60 give
    /// def.
    /// </summary>
    public static MeasureType GetMeasureType(double period, MeasureType def)
    {
        MeasureType type = def;

        if (0 < period && period <= 31.25)
            type = MeasureType.REVERBERATION_TIME;

        return type;
    }

    /// <summary>
    /// Reads one parser output JSON into a Dl5 with header data, three instrument entries, and
    /// whichever measure groups the session contains. It returns null if reading or deserializing
    /// fails. An exception thrown after the Dl5 is constructed is logged, and the partly filled Dl5
    /// is returned.
    /// </summary>
    public Dl5? InitializeDl5(string outputFile)
    {
        log.Debug("Begin");
        Dl5? tmpDl5 = null;
        
        try
        {
            // An empty timeSeries array is rewritten as an empty object before deserializing, so
            // that it fits the SoundSession2 member. The replacement is purely textual, so only
            // the exact spacing "timeSeries": [] is rewritten.
            SoundSession2? session = JsonConvert.DeserializeObject<SoundSession2>(File.ReadAllText(outputFile).Replace("\"timeSeries\": []", "\"timeSeries\": { }"));
            if (session != null)
            {
                // A missing or default createdAt is replaced by the current time.
                var createdAt = session.createdAt > DateTime.MinValue ? session.createdAt : DateTime.Now;
                tmpDl5 = new Dl5()
                {
                    createdAt = createdAt,
                    MeasureType = GetTypeFromNote(session.Tag, session.Period),
                    SourcePosition = session.Position,
                    Notes = session.note,
                    File = outputFile,
                    id = session.source,
                    name = Path.GetFileNameWithoutExtension(outputFile),
                    Workspace = "local",
                    Application = session.name ?? string.Empty,
                    timezone = session.timezone ?? ""

                };

                // reference is split on spaces: the first token is the meter model and the second
                // is its serial, so "X 123" gives model "X" and serial "123". A reference with no
                // space makes [1] throw, and config is read with the null-forgiving operator, so a
                // null config throws too. In either case the catch returns the Dl5 without
                // instruments.
                var strumenti = new List<StrumentoMisurazione>()
                {
                    new StrumentoMisurazione()
                    {
                        Strumento = StrumentazioneEnum.Fonometro,
                        Model = session.reference?.Split(' ')[0],
                        SerialNumber = session.reference?.Split(' ')[1]
                    },
                    new StrumentoMisurazione()
                    {
                        Strumento = StrumentazioneEnum.Preamplificatore,
                        Model = (string?)session.config!["preamplifierModel"],
                        SerialNumber = (string?)session.config["preamplifierSerial"],
                    },
                    new StrumentoMisurazione()
                    {
                        Strumento = StrumentazioneEnum.Microfono,
                        Model = (string?)session.config["microphoneModel"],
                        SerialNumber = (string?)session.config["microphoneSerial"],
                    },
                };
                tmpDl5.StrumentiMisurazione = strumenti;

                // Add TimeSeries
                if (session.soundTimeSeries?.Count > 0)
                {
                    // Time series are stored only when the session's list has items.
                    tmpDl5.SoundTimeSeries = SetSoundTimeSerie(session, session.soundTimeSeries);
                }

                // Add single, octave and third octave
                if (session.timeSingleMeasures?.Count > 0)
                {
                    // Each helper returns the Dl5 to keep, and that result replaces tmpDl5. They
                    // run in this order: single, octave, third octave, markers, events; empty
                    // groups are skipped.
                    tmpDl5 = SetDl5SingleMeasure(tmpDl5, session);
                }

                if (session.timeOctaveMeasures?.Count > 0)
                {
                    tmpDl5 = SetDl5OctaveMeasure(tmpDl5, session);
                }

                if (session.timeThirdOctaveMeasures?.Count > 0)
                {
                    tmpDl5 = SetDl5TOctaveMeasure(tmpDl5, session);
                }

                if (session.timeSeries?.markers?.Count > 0)
                {
                    tmpDl5 = SetDl5Markers(tmpDl5, session.timeSeries);
                }

                if (session.eventSingleMeasures?.Count > 0)
                {
                    tmpDl5 = SetDl5Events(tmpDl5, session.eventSingleMeasures);
                }
            }
        }
        catch (Exception ex)
        {
            log.Error(ex);
        }
        log.Debug("End");
        return tmpDl5;
    }

    /// <summary>
    /// Returns the JSON files to read for an input file, along with the temp folder it created
    /// (empty when none). A .json path, in any letter case, is returned as the only result, with no
    /// folder and no parser run. Other files go through the npm parser, and any failure gives an
    /// empty result.
    /// </summary>
    private string[] ParseLocalFile(string file, out string newFolderPath)
    {
        log.Debug("Begin - file: " + file);

        string[] outputFiles = new string[] { };
        newFolderPath = String.Empty;

        try
        {
            if (string.Equals(Path.GetExtension(file), ".JSON", StringComparison.OrdinalIgnoreCase))
            {
                Array.Resize(ref outputFiles, 1);
                outputFiles[0] = file;
                return outputFiles;
            }

            // The parser is expected in LocalParser\file-parser next to the running assembly.
            var localparser = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(localparser))
            {
                var programPath = Path.Combine(localparser, @"LocalParser\file-parser");
                var tempPath = System.IO.Path.GetTempPath();
                var newFolder = Guid.NewGuid().ToString();
                newFolderPath = System.IO.Path.Combine(tempPath, newFolder);
                // Registered before the folder is created, so DeleteTemporaryFolders removes it
                // even if the parser fails.
                _folderToDelete.Add(newFolderPath);

                Directory.CreateDirectory(newFolderPath);

                // Double quotes are removed so that the path cannot close the quoted --input
                // argument early. The time zone passed to the parser is always Europe/Rome,
                // whatever TimeZoneId holds.
                var safeFile = file?.Replace("\"", string.Empty);
                var output = Facility.ShellExecute("npm",
                                                   $"run local -- --input=\"{safeFile}\" --output=\"{newFolderPath}\" --timezone=\"Europe/Rome\"",
                                                   programPath, true, false, true);
            }

            // Collects every .json file under the output folder, subfolders included. If the
            // assembly directory was empty, newFolderPath is still empty at this point and the
            // call throws, so the catch returns an empty array.
            outputFiles = Directory.GetFiles(newFolderPath, "*.json", SearchOption.AllDirectories);
        }
        catch (Exception ex)
        {
            log.Error(ex);
        }

        return outputFiles;
    }

    /// <summary>
    /// Starts the chunked download on a background task and returns almost at once, so the returned
    /// lastDatetime is normally still DateStart. The task queries from startTimestamp to DateEnd
    /// with take set to pointlimit, and a continuation merges each chunk into Misurazioni. The task
    /// then waits for the continuation to report a new last timestamp and starts the next window
    /// one second after it. It stops at DateEnd or after five fruitless waits, then sets
    /// SoundSessionDownloaded.
    /// </summary>
    private DateTime DownloadChunked(SoundMeasure category, string soundMeasure, int pointlimit, string sessionId,
        SoundSession selectedSession, long startTimestamp, int categoryIndex, string misuraId)
    {
        log.Debug($"Begin - categoryIndex: {categoryIndex}");

        var lastDatetime = DateStart;
        try
        {
            var hours = Convert.ToInt32(Math.Ceiling((DateEnd - DateStart).TotalHours));
            if (hours == 0)
                hours = 1;

            // The task is not awaited. The trailing ContinueWith sets SoundSessionDownloaded again
            // whether the loop ended normally or threw, so a waiting thread is released even on
            // failure.
            _ = Task.Run(() =>
            {
                var firstMisuraId = string.Empty;
                // DateEnd is re-read on every pass, so changing it during a download moves the
                // stop point.
                while (startTimestamp < DateEnd.DateTimeToUnixTimeStamp())
                {
                    // FirstMeasureTs is seeded from the window start only while it is still
                    // default (0 ticks).
                    if (double.IsNaN(FirstMeasureTs.Ticks) || FirstMeasureTs.Ticks == 0)
                        FirstMeasureTs = new DateTime(startTimestamp.UnixTimeStampToDateTime().Ticks);

                    // Builds the variables for the category's query. For example, pointlimit 4000,
                    // session "s1", start 100 and end 200 give {"take": 4000,"skip": 0,"filter":
                    // {"id": "s1","startDate": 100,"endDate": 200}}. skip stays 0 because paging
                    // works by moving startDate instead.
                    var queryStr = "{\"take\": " + pointlimit.ToString() + "," + "\"skip\": 0,"
                                 + "\"filter\": {\"id\": \"" + selectedSession.id + "\",\"startDate\": "
                                 + startTimestamp.ToString() + ",\"endDate\": " + DateEnd.DateTimeToUnixTimeStamp().ToString()
                                 + "}}";
                    // Avvia la query asincrona
                    Task<GraphQLResponse<Query>?> qTask = MiriLia.NsUtility.GraphQL.SendGraphQLQuery<Query>(category.query ?? string.Empty, LoggedUser?.Client.Url, LoggedUser?.Token, queryStr);

                    // Imposta come il task deve trattare il risultato della query
                    qTask.ContinueWith(task =>
                    {
                        // The continuation runs on a pool thread while the loop below polls, and
                        // the two share only lastDatetime and LastDatetime. A null Data returns
                        // without signalling, so the loop sees no progress and runs down its
                        // retries.
                        var    result       = task.Result?.Data;
                        Query? qresultValue = null;

                        if (result == null)
                            return;
                        qresultValue = result;

                        // A response without a viewer signals SoundSessionDownloaded at once, but
                        // the loop keeps polling until its retries run out.
                        if (qresultValue?.viewer == null)
                        {
                            log.Error("viewer null");
                            this.SoundSessionDownloaded.Set();
                            return;
                        }

                        // Only sessions whose id matches the selected session are merged; all
                        // others are ignored.
                        SoundSession[]? soundSessions = qresultValue.viewer.soundSessions;

                        // Aggiungo le misurazioni a quelle già esistenti
                        foreach (var chunkSoundSession in soundSessions)
                        {
                            if (chunkSoundSession != null && chunkSoundSession.id == selectedSession.id)
                            {
                                // Reads, through reflection, the property whose name is the
                                // soundMeasure string, so the strings chosen in DownloadMisura
                                // must match property names exactly. The value is round-tripped
                                // through JSON into IMeasureValue items, which gives one list type
                                // for every measure kind.
                                var targetTable = GetType().GetProperty(soundMeasure).GetValue(chunkSoundSession, null);
                                if (targetTable != null)
                                {
                                    var jsonObject = JsonConvert.SerializeObject(targetTable);
                                    var measurements = JsonConvert.DeserializeObject<List<IMeasureValue>>(jsonObject);
                                    // An empty chunk changes nothing, so the loop sees no progress
                                    // and eventually stops.
                                    if (measurements.Count > 0)
                                    {
                                        Trace.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss,fff") + " end");
                                        // The timestamp of the last value is the progress marker,
                                        // and the loop starts the next window one second after it.
                                        // If the conversion yields null, the current time is used
                                        // instead.
                                        lastDatetime = ((IMeasureValue)measurements.Last()).timestamp.ToString()
                                           ?.UnixTimeStampToDateTime(true) ?? DateTime.Now;

                                        LastDatetime = double.IsNaN(lastDatetime.Ticks) ? DateTime.Now : lastDatetime;
                                        Trace.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss,fff") + " add");

                                        var saveElement = new Dl5();
                                        saveElement.id = selectedSession.id;
                                        saveElement.createdAt = ((IMeasureValue)measurements.First()).timestamp.ToString()
                                           ?.UnixTimeStampToDateTime(true) ?? DateTime.Now;
                                        saveElement.name         = "Analisi";
                                        // The header level is always taken from the first returned
                                        // session, which is not necessarily the one that matched.
                                        saveElement.globalmessage = todouble(qresultValue.viewer.soundSessions.First().epcLevel);

                                        Dl5 first = new Dl5();
                                        // Only an existing entry for misuraId is updated here. It
                                        // receives the level, the instruments (reference split as
                                        // in InitializeDl5) and SourcePosition. Without an
                                        // existing entry, the values below go into the new local
                                        // Dl5.
                                        if (Misurazioni.ContainsKey(misuraId))
                                        {
                                            Misurazioni.TryAdd(misuraId, first);
                                            MeasureType = MeasureType;
                                            first = Misurazioni[misuraId];
                                            first.globalmessage = todouble(qresultValue.viewer.soundSessions.First().epcLevel);
                                            List<StrumentoMisurazione> strumenti = new List<StrumentoMisurazione>();
                                            strumenti.Add(new StrumentoMisurazione(){Strumento = StrumentazioneEnum.Fonometro, Model = qresultValue.viewer.soundSessions.First().reference?.Split(' ')[0], SerialNumber = qresultValue.viewer.soundSessions.First().reference?.Split(' ')[1]});
                                            strumenti.Add(new StrumentoMisurazione(){Strumento = StrumentazioneEnum.Preamplificatore, Model = (string?)qresultValue.viewer.soundSessions.First().config!["preamplifierModel"], SerialNumber = (string?)qresultValue.viewer.soundSessions.First().config!["preamplifierSerial"],});
                                            strumenti.Add(new StrumentoMisurazione(){Strumento = StrumentazioneEnum.Microfono, Model = (string?)qresultValue.viewer.soundSessions.First().config!["microphoneModel"], SerialNumber = (string?)qresultValue.viewer.soundSessions.First().config!["microphoneSerial"],});
                                            first.StrumentiMisurazione = strumenti;
                                            first.SourcePosition = SourcePosition;
                                        }

                                        // The start is the first value's timestamp and the end is
                                        // the last value's. SetMisuraId uses both to derive the
                                        // id.
                                        var filterDateStart = ((IMeasureValue)measurements.First()).timestamp;
                                        var filterDateEnd = lastDatetime.DateTimeToUnixTimeStamp();

                                        // Time single, octave and third-octave values are appended
                                        // to first across chunks. Sample, event, FFT and
                                        // statistics lists are replaced by each chunk's values.
                                        switch (soundMeasure)
                                        {
                                            case "timeSingleMeasures":
                                                saveElement.MeasureType = GetTypeFromNote(chunkSoundSession.Tag, chunkSoundSession.Period);
                                                first.MeasureType       = saveElement.MeasureType;

                                                if (first.singleMeasures == null)
                                                {
                                                    first.singleMeasures = new SingleMeasure();
                                                    first.reportMeasures = new SingleMeasure();
                                                }

                                                // Values are split by period. A period of exactly
                                                // 600 goes to singleMeasures. A period that rounds
                                                // to 1 (above 0.5 and below 1.5, since Math.Round
                                                // sends halves to even) goes to reportMeasures. For
                                                // example, 600 goes to single, 0.8 goes to report,
                                                // and 2 goes to neither. Every value also goes into
                                                // saveElement.singleMeasures.
                                                foreach (var noise in measurements)
                                                {
                                                    if (noise.period == 600)
                                                    {
                                                        first.singleMeasures.values      = first.singleMeasures.values.Append(noise).ToArray();
                                                        saveElement.reportMeasures.values =  saveElement.reportMeasures.values.Append(noise).ToArray();
                                                    }

                                                    if (Math.Round(noise.period) == 1)
                                                    {
                                                        first.reportMeasures.values      = first.reportMeasures.values.Append(noise).ToArray();
                                                        saveElement.reportMeasures.values =  saveElement.reportMeasures.values.Append(noise).ToArray();
                                                    }

                                                    saveElement.singleMeasures.values = saveElement.singleMeasures.values.Append(noise).ToArray();
                                                }

                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);
                                                // FirstMeasureTs becomes the timestamp of the first
                                                // stored value with period 600, or stays unchanged
                                                // if there is none.
                                                FirstMeasureTs = first.singleMeasures.values.FirstOrDefault(q => q.period == 600)?.timestamp.ToString()
                                                                     ?.UnixTimeStampToDateTime(true) ?? FirstMeasureTs;

                                                break;
                                            case "timeThirdOctaveMeasures":

                                                saveElement.MeasureType = GetTypeFromNote(chunkSoundSession.Tag, chunkSoundSession.Period);
                                                first.MeasureType       = saveElement.MeasureType;

                                                // Empty containers are created once, on the first
                                                // chunk, and later chunks append to them.
                                                if (first.thirdOctaveMeasures == null)
                                                {
                                                    first = SetEmtpyTOctaveContent(soundMeasure, first);
                                                    first = SetEmtpyTOctaveContent(soundMeasure, first);
                                                }

                                                // Uses the same period split as the single-measure
                                                // case, into thirdOctaveMeasures and
                                                // tOctaveReportMeasures.
                                                foreach (var noise in measurements)
                                                {
                                                    if (noise.period == 600)
                                                        first.thirdOctaveMeasures.values =
                                                            first.thirdOctaveMeasures.values.Append(noise).ToArray();
                                                    if (Math.Round(noise.period) == 1)
                                                        first.tOctaveReportMeasures.values =
                                                            first.tOctaveReportMeasures.values.Append(noise).ToArray();
                                                    saveElement.thirdOctaveMeasures.values =
                                                        saveElement.thirdOctaveMeasures.values.Append(noise).ToArray();
                                                }

                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);

                                                FirstMeasureTs = first.thirdOctaveMeasures.values
                                                                      .FirstOrDefault(q => q.period == 600)?.timestamp
                                                                      .ToString()?.UnixTimeStampToDateTime(true) ??
                                                                 FirstMeasureTs;

                                                break;
                                            case "timeOctaveMeasures":
                                                saveElement.MeasureType = GetTypeFromNote(chunkSoundSession.Tag, chunkSoundSession.Period);
                                                first.MeasureType       = saveElement.MeasureType;

                                                if (first.octaveMeasures == null)
                                                {
                                                    first = SetEmtpyTOctaveContent(soundMeasure, first);
                                                    first = SetEmtpyTOctaveContent(soundMeasure, first);
                                                }

                                                // Uses the same period split, into octaveMeasures
                                                // and octaveReportMeasures.
                                                foreach (var noise in measurements)
                                                {
                                                    if (noise.period == 600)
                                                        first.octaveMeasures.values =
                                                            first.octaveMeasures.values.Append(noise).ToArray();
                                                    if (Math.Round(noise.period) == 1)
                                                        first.octaveReportMeasures.values =
                                                            first.octaveReportMeasures.values.Append(noise).ToArray();
                                                    saveElement.octaveMeasures.values =
                                                        saveElement.octaveMeasures.values.Append(noise).ToArray();
                                                }

                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);

                                                FirstMeasureTs = first.octaveMeasures.values
                                                                      .FirstOrDefault(q => q.period == 600)?.timestamp
                                                                      .ToString()?.UnixTimeStampToDateTime(true) ??
                                                                 FirstMeasureTs;

                                                break;
                                            case "sampleSingleMeasures":
                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);
                                                // Samples are replaced by this chunk's values only,
                                                // and FirstMeasureTs becomes the first sample's
                                                // time. The list cannot be empty here because of the
                                                // count check above.
                                                first.SingleMeasureSamples = measurements.Select(p => new DatoMisurazione(p)).ToList();
                                                FirstMeasureTs = first.SingleMeasureSamples.First().Timestamp;
                                                break;
                                            case "sampleOctaveMeasures":
                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);
                                                first.OctaveMeasureSamples = measurements.Select(p => new DatoMisurazione(p)).ToList();
                                                FirstMeasureTs = first.OctaveMeasureSamples.First().Timestamp;
                                                break;
                                            case "sampleThirdOctaveMeasures":
                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);
                                                first.ThirdOctaveMeasureSamples = measurements.Select(p => new DatoMisurazione(p)).ToList();
                                                FirstMeasureTs = first.ThirdOctaveMeasureSamples.First().Timestamp;
                                                break;
                                            case "eventSingleMeasures":
                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);
                                                first.SingleEventMeasureSamples =
                                                    new List<DatoMisurazione>(
                                                        measurements.Select(p => new DatoMisurazione(p)));
                                                // The highest R10 wins, with a missing R10 counted
                                                // as RAT.UNDEFINED. Its enum text, with every "DB"
                                                // removed, becomes RatMax.
                                                first.RatMax = first.SingleEventMeasureSamples
                                                                    .OrderByDescending(p => p.R10 ?? RAT.UNDEFINED).First()
                                                                    .R10.ToString()
                                                                    .Replace("DB", string.Empty);
                                                FirstMeasureTs = first.SingleEventMeasureSamples.First().Timestamp;

                                                break;
                                            case "eventThirdOctaveMeasures":
                                                // Duration comes from the first value's event
                                                // duration in milliseconds, passed through the
                                                // timestamp converter.
                                                first.duration = ((IMeasureValue)measurements.First()).statisticEventDurationMs
                                                   .ToString()
                                                   ?.UnixTimeStampToDateTime();
                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);
                                                first.ThirdOctaveEventMeasureSamples =
                                                    new List<DatoMisurazione>(
                                                        measurements.Select(p => new DatoMisurazione(p)));
                                                FirstMeasureTs = first.ThirdOctaveEventMeasureSamples.First().Timestamp;
                                                break;
                                            case "eventStatisticsMeasures":
                                                first.duration = ((IMeasureValue)measurements.First()).statisticEventDurationMs
                                                   .ToString()
                                                   ?.UnixTimeStampToDateTime();
                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);
                                                first.estatisticSingleEventMeasures = new List<DatoMisurazione>();

                                                // Groups the values by StatisticsName and keeps the
                                                // first value of each group, named after its group.
                                                // For example, names A, A, B give two entries: A
                                                // from the first A value, and B.
                                                var tinyResult = (from p in measurements
                                                                  group p by new { p.StatisticsName }
                                                                  into grp
                                                                  select new { type = grp.Key.StatisticsName, values = grp })
                                                   .ToList();

                                                foreach (var kpi in tinyResult)
                                                {
                                                    first.estatisticSingleEventMeasures.Add(new DatoMisurazione(kpi.values.First()) { name = kpi.type });
                                                }

                                                break;
                                            case "soundTimeSeries":
                                                var session = new SoundSession();
                                                // The first time-series chunk clones the session
                                                // through JSON and records firstMisuraId. Later
                                                // chunks skip this block because _downloadedSession
                                                // is no longer null.
                                                if (_downloadedSession == null)
                                                {
                                                    _sessionChunks[misuraId] = new SoundSession();
                                                    _downloadedSession = JsonConvert.DeserializeObject<SoundSession>(
                                                        JsonConvert.SerializeObject(soundSessions.First()));
                                                    SetMisuraId(soundMeasure, ref misuraId, filterDateStart,
                                                                filterDateEnd);
                                                    firstMisuraId = misuraId;
                                                }

                                                first.duration = ((IMeasureValue)measurements.First()).statisticEventDurationMs
                                                   .ToString()
                                                   ?.UnixTimeStampToDateTime();

                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);
                                                first.SoundTimeSerieMeasureSamples =
                                                    new List<DatoMisurazione>(
                                                        measurements.Select(p => new DatoMisurazione(p)));
                                                // The chunk session copies the series settings and
                                                // attachments from the first returned session and
                                                // shares first's series data list.
                                                session.soundTimeSeries =
                                                    new SoundTimeSeries(soundSessions.First().soundTimeSeries)
                                                        { data = ((SoundTimeSeries)first.SoundTimeSeries).data };

                                                session.attachments = soundSessions.First().attachments;

                                                _downloadedSession.soundTimeSeries ??= new SoundTimeSeries(soundSessions.First().soundTimeSeries){ data = new List<long>()};
                                                var soundTimeDataLenght = ((SoundTimeSeries)first.SoundTimeSeries).data.Count;
                                                // The chunk is stored under firstMisuraId only when
                                                // first already holds series data.
                                                if (soundTimeDataLenght > 0)
                                                    _sessionChunks[firstMisuraId] = session;

                                                first.SoundTimeSeries ??= new SoundTimeSeries();
                                                // Each chunk contributes exactly one point: the leq
                                                // of its first measurement, appended to the series
                                                // data.
                                                first.SoundTimeSeries.data =
                                                    ((SoundTimeSeries)first.SoundTimeSeries).data.Append(measurements.First().leq).ToList();
                                                break;
                                            case "timeFFTMeasures":
                                                first.duration = ((IMeasureValue)measurements.First()).statisticEventDurationMs
                                                   .ToString()
                                                   ?.UnixTimeStampToDateTime();

                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);
                                                first.FFTSamples =
                                                    new List<DatoMisurazione>(
                                                        measurements.Select(p => new DatoMisurazione(p)));
                                                FirstMeasureTs = first.FFTSamples.First().Timestamp;
                                                break;
                                            case "timeStatisticsMeasures":
                                                first.duration = ((IMeasureValue)measurements.First()).statisticEventDurationMs
                                                   .ToString()
                                                   ?.UnixTimeStampToDateTime();
                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);

                                                first.StatisticsSamples =
                                                    new List<DatoMisurazione>(
                                                        measurements.Select(p => new DatoMisurazione(p)));
                                                FirstMeasureTs = first.StatisticsSamples.First().Timestamp;
                                                break;
                                            default:
                                                // For any other property name, only the id is
                                                // updated.
                                                SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);

                                                break;
                                        }

                                        // ClosedStart and ClosedEnd take the span covered so far,
                                        // from FirstMeasureTs to the last chunk timestamp.
                                        first.name       = "Analisi";
                                        ClosedStart = FirstMeasureTs;
                                        ClosedEnd   = lastDatetime;
                                        // saveElement is copied through JSON, and the id is
                                        // updated again only if that copy succeeds.
                                        var response
                                            = JsonConvert.DeserializeObject<Dl5>(JsonConvert.SerializeObject(saveElement));

                                        if (response != null)
                                        {
                                            SetMisuraId(soundMeasure, ref misuraId, filterDateStart, filterDateEnd);


                                        }
                                    }
                                }
                            }
                        }

                        Trace.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss,fff") + " end");
                    });

                    // Waits for the continuation. Progress means that lastDatetime now converts to
                    // a timestamp different from startTimestamp. The waits grow 1 s, 2 s, 3 s, 4
                    // s, 5 s, so five failures take 15 s and end the whole download.
                    var retry = 0;
                    while (retry < 5)
                    {
                        if (!Equals(LastDatetime, DateTime.MinValue))
                        {
                            // Once LastDatetime has been set, a lastDatetime whose timestamp
                            // differs from the current start counts as progress.
                            if (!Equals(startTimestamp, lastDatetime.DateTimeToUnixTimeStamp()))
                            {
                                retry = 0;
                                break;
                            }
                        }
                        else
                        {
                            // Until LastDatetime is set, lastDatetime is reset to the window start
                            // and compared again.
                            lastDatetime = startTimestamp.UnixTimeStampToDateTime(false);

                            if (!Equals(startTimestamp, lastDatetime.DateTimeToUnixTimeStamp()))
                            {
                                retry = 0;
                                break;
                            }
                        }

                        retry++;
                        Thread.Sleep(1000 * retry);
                    }

                    // Five failed waits stop the outer loop; retry is 0 after any successful wait.
                    if (retry > 0 && retry >= 5)
                    {
                        break;
                    }

                    // The next window starts one second after the last value received, so that
                    // value is not fetched again. For example, a last value at 1000 gives a next
                    // startDate of 1001.
                    startTimestamp = lastDatetime.AddSeconds(1).DateTimeToUnixTimeStamp();

                    // Recomputed after each chunk, measured from FirstMeasureTs to now.
                    DurataComplessiva = DateTime.Now - FirstMeasureTs;
                }

                // Signals the normal end of the loop; the ContinueWith below signals once more.
                this.SoundSessionDownloaded.Set();
                log.Debug("End");
            }).ContinueWith((task) =>
            {
                this.SoundSessionDownloaded.Set();
            });
        }
        catch (Exception e)
        {
            // Only errors raised while scheduling the task end up here; exceptions inside the task
            // do not reach this catch.
            log.Error("",e);
        }

        log.Debug("End");
        return lastDatetime;
    }

    /// <summary>
    /// Converts a date range into query bounds according to the category type. Time, time-series
    /// and event categories use plain Unix timestamps, and sample categories keep both bounds at 0.
    /// Any other category gets indexes relative to FirstMeasureTs. For example, a start 100 ticks
    /// after FirstMeasureTs with pointsPerTicks 10 gives a start of 10, and a 5-tick range gives an
    /// end of 10 + 5 × 10 = 60.
    /// </summary>
    private void GetTimestampsStartEnd(SoundMeasure   category, DateTime start, DateTime end,
        double                                        pointsPerTicks, out long startTimestamp, out long endTimestamp)
    {
        startTimestamp = 0;
        endTimestamp   = 0;

        if (category is SoundTimeMeasure || category is SoundTimeSerie || category is SoundEventMeasure)
        {
            startTimestamp = start.DateTimeToUnixTimeStamp();
            endTimestamp   = end.DateTimeToUnixTimeStamp();
        }
        else if (category is SoundSampleMeasure)
        {
        }
        else
        {
            // Convert.ToInt64 rounds the double to the nearest integer, with halves going to the
            // even neighbour, so 2.5 becomes 2.
            startTimestamp = Convert.ToInt64((start.Ticks - FirstMeasureTs.Ticks) / pointsPerTicks);
            endTimestamp   = Convert.ToInt64(startTimestamp + (end - start).Ticks * pointsPerTicks);
        }
    }
}
