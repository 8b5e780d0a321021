/*
 * Holds the per-user connection state for the measurement service: the selected workspace and
 * session, a date range and a time zone that is resolved from either an offset or an IANA id.
 * Files are uploaded through a GraphQL mutation that returns a job id, and a workspace's
 * conversion jobs can be listed. Local parsing turns extracted files into Dl5 objects and converts
 * their values after setting the time zone from each one. DownloadMisura picks a chunk size and
 * workspace field name from a category kind, may move DateStart and DateEnd, builds range-based
 * ids and hands off to DownloadChunked. Static helpers classify measurements from notes or periods
 * and read dynamic JSON values with either Newtonsoft or System.Text.Json.
 */
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using MiriLia.NsModules.Ns1;
using MiriLia.RavenDb.Entities;
using File = System.IO.File;
using GraphQL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NsUtility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NodaTime.TimeZones;

namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        /// <summary>
        /// Default chunk size passed to DownloadChunked; it is kept for unrecognised kinds and set
        /// explicitly for FFT and time statistics.
        /// </summary>
        public const int MAX_POINT = 4000;
        /// <summary>
        /// Chunk size for time single measures, time series and the three event kinds.
        /// </summary>
        public const int MAX_POINT_SINGLEMEASURE = 30000;
        public const int MAX_POINT_SAMPLESINGLEMEASURE = 1000;
        /// <summary>
        /// Shared by both sample octave and sample third-octave downloads.
        /// </summary>
        public const int MAX_POINT_SAMPLEOCTAVEMEASURE = 1000;
        /// <summary>
        /// Each kind constant equals its own name through nameof, so DownloadMisura's switch
        /// compares SoundMeasure.kind against these exact strings.
        /// </summary>
        public const string SoundTimeSingleMeasure = nameof(SoundTimeSingleMeasure);
        public const string SoundTimeThirdOctaveMeasure = nameof(SoundTimeThirdOctaveMeasure);
        public const string SoundTimeOctaveMeasure = nameof(SoundTimeOctaveMeasure);
        public const string SoundSampleSingleMeasure = nameof(SoundSampleSingleMeasure);
        public const string SoundSampleThirdOctaveMeasure = nameof(SoundSampleThirdOctaveMeasure);
        public const string SoundSampleOctaveMeasure = nameof(SoundSampleOctaveMeasure);
        public const string SoundTimeSeries = nameof(SoundTimeSeries);
        public const string SoundEventSingleMeasure = nameof(SoundEventSingleMeasure);
        public const string SoundEventThirdOctaveMeasure = nameof(SoundEventThirdOctaveMeasure);
        public const string SoundEventStatisticsMeasure = nameof(SoundEventStatisticsMeasure);
        public const string SoundTimeFFTMeasure = nameof(SoundTimeFFTMeasure);
        public const string SoundTimeStatisticsMeasure = nameof(SoundTimeStatisticsMeasure);

        private SoundSession _downloadedSession;

        private List<string> _execQuery = new List<string>();
        private Dictionary<string, List<object>> _taskParameters = new Dictionary<string, List<object>>();
        
        private Dictionary<string, SoundSession> _sessionChunks = new Dictionary<string, SoundSession>();

        /// <summary>
        /// Starts unsignaled, so a waiter blocks until Set is called; each Set releases one waiting
        /// thread and then resets by itself.
        /// </summary>
        public AutoResetEvent SoundSessionDownloaded { get; set; } = new AutoResetEvent(false);

        /// <summary>
        /// key: sessionId
        /// </summary>
        public ConcurrentDictionary<string, Dl5> Misurazioni { get; set; } = new ConcurrentDictionary<string, Dl5>();
        private object lockMeasureAdd = new object();

        /// <summary>
        /// The user's Client.Url is the endpoint for both upload and job queries; its Token is used
        /// only by GetWorkspaceJobs.
        /// </summary>
        public NoiseStudioConnection(NoiseStudioUser user)
        {
            LoggedUser = user;
        }

        public DateTime FirstMeasureTs { get; set; }

        public DateTime DateStart { get; set; }
        public DateTime DateEnd { get; set; }
        public TimeSpan DurataComplessiva { get; set; }

        private string _timeZoneId = string.Empty;
        /// <summary>
        /// Example: "+02:00" has sign '+', so ParseExact uses the format "\+hh\:mm" and gets 2h,
        /// and the first system zone whose offset at this moment is 2h is chosen. A name such as
        /// "Europe/Rome" skips that step and is mapped through NodaTime's TZDB-to-Windows table
        /// before FindSystemTimeZoneById.
        /// </summary>
        public string TimeZoneId
        {
            get { return _timeZoneId; }
            set
            {
                _timeZoneId = value;
                try
                {
                    if (_timeZoneId.StartsWith("+") || _timeZoneId.StartsWith("-"))
                    {
                        var sign = _timeZoneId[0];
                        TimeZone = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(tzi =>
                            tzi.GetUtcOffset(DateTime.UtcNow) ==
                            TimeSpan.ParseExact(_timeZoneId, "\\" + sign + @"hh\:mm", null,
                                sign == '-' ? TimeSpanStyles.AssumeNegative : TimeSpanStyles.None));
                    }
                    // Runs for IANA names and also when no offset match was found; an id that is
                    // absent from the table makes the indexer throw, which lands in the catch.
                    if (TimeZone == null || (!_timeZoneId.StartsWith("+") && !_timeZoneId.StartsWith("-")))
                    {
                        TimeZone = TimeZoneInfo.FindSystemTimeZoneById(TzdbDateTimeZoneSource.Default
                            .TzdbToWindowsIds[_timeZoneId]);
                    }
                }
                catch (Exception)
                {
                    // The catch fills TimeZone only while it is still null. If a zone was assigned
                    // by an earlier set, that zone is kept, and the id below is rewritten to match
                    // it.
                    if (TimeZone == null)
                    {
                        if (_timeZoneId.StartsWith("+") || _timeZoneId.StartsWith("-"))
                        {
                            // This fallback compares BaseUtcOffset, the standard offset without
                            // daylight saving, instead of the current offset; if nothing matches,
                            // the local zone is used.
                            TimeZone = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(tzi =>
                                    tzi.BaseUtcOffset == TimeSpan.Parse(_timeZoneId.TrimStart('+'))) ??
                                TimeZoneInfo.Local;
                        }
                        else
                        {
                            TimeZone = TimeZoneInfo.Local;
                        }
                    }

                    // After a failed lookup, the getter returns the resolved system zone id, not
                    // the string that was assigned.
                    _timeZoneId = TimeZone.Id;
                }
            }
        }

        /// <summary>
        /// Clears only _execQuery; _taskParameters and _sessionChunks are left as they are.
        /// </summary>
        public void ResetQueries()
        {
            _execQuery.Clear();
        }
        /// <summary>
        /// Normally assigned by the TimeZoneId setter; assigning it directly does not change
        /// TimeZoneId.
        /// </summary>
        public TimeZoneInfo TimeZone { get; set; }

        public SoundSession SelectedSession { get; set; }
        public List<SoundMeasure> SoundMeasureCategory { get; set; }
        public Workspace SelectedWorkspace { get; set; }
        public NoiseStudioUser LoggedUser { get; set; }
        public MeasureType MeasureType { get; set; }
        public string SourcePosition { get; set; }

        /// <summary>
        /// Each folder is deleted recursively with its own try, so one failure is logged without
        /// stopping the rest; the list is cleared afterwards, including folders that failed, so
        /// they are never retried.
        /// </summary>
        public void DeleteTemporaryFolders()
        {
            foreach (string item in _folderToDelete)
            {
                try
                {
                    if (Directory.Exists(item))
                        Directory.Delete(item, true);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }

            _folderToDelete.Clear();
        }

        #region WORKSPACE

        /// <summary>
        /// Returns the jobId from the mutation, or an empty string when the file does not exist,
        /// the response is empty or the data path is null. The URL comes from LoggedUser, but the
        /// token is the one passed in. Example: "C:\data\run1.dl5" gives namePrefix "run1".
        /// </summary>
        public string UploadFile(string filePath, string workspaceId, string token)
        {
            string result = string.Empty;

            if (File.Exists(filePath))
            {
                // In the verbatim segments \"" becomes \", so the quotes inside the query arrive
                // JSON-escaped. The text closes its JSON string and then appends a variables
                // member in which uploadfile is null, the slot that the GraphQL multipart upload
                // format binds the file to.
                string body =
                    @"mutation uploadDL5($uploadfile: Upload!) { workspaceUploadFile( input: { id:\""" +
                    workspaceId + @"\"" namePrefix:\""" +
                    Path.GetFileNameWithoutExtension(filePath) +
                    @"\"" timezone:\""" + DateTimeExtension.GetLocalTimeZoneId() + @"\"" file:$uploadfile }) { jobId } }"" ,""variables"":{""uploadfile"":null}";
                result = MiriLia.NsUtility.GraphQL.UploadFile(filePath, body, LoggedUser?.Client.Url, token);

                if (!string.IsNullOrEmpty(result))
                {
                    // A response that carries errors and no data makes this chain null, and the
                    // return below turns that into an empty string.
                    result = JsonConvert.DeserializeObject<GraphQLResponse<Mutation>>(result)?.Data?.workspaceUploadFile?.jobId;
                }
            }

            return result ?? string.Empty;
        }


        /// <summary>
        /// Never returns null: a missing viewer, workspace or job list at any level yields an empty
        /// list.
        /// </summary>
        public async Task<List<SoundSessionsConvertJob>> GetWorkspaceJobs(string workspaceId)
        {
            var jobs = await MiriLia.NsUtility.GraphQL.SendGraphQLQuery<Query>(
                @"{viewer{workspace(id:""" + workspaceId + @"""){soundSessionsConvertJobs {id date originalFilename kind }}}}", LoggedUser?.Client.Url, LoggedUser?.Token);
            return jobs?.Data?.viewer?.workspace?.soundSessionsConvertJobs ?? new List<SoundSessionsConvertJob>();
        }

        #endregion


        #region LOCAL FILE

        /// <summary>
        /// Each path from ParseLocalFile becomes a Dl5 whose four value lists are converted in
        /// place. Any exception stops the loop and is logged, and the Dl5 objects parsed so far are
        /// still returned.
        /// </summary>
        public List<Dl5> LocalParsing(string file)
        {
            string folderId = string.Empty;
            var result = new List<Dl5>();
            try
            {
                var filePaths = ParseLocalFile(file, out folderId);
                foreach (var fileItem in filePaths)
                {
                    Dl5 dl5 = InitializeDl5(fileItem);
                    if (dl5 != null)
                    {
                        // Set before the conversions for this Dl5, so after the loop TimeZoneId
                        // reflects the last parsed item. A null timezone becomes "", which the
                        // setter resolves through its catch.
                        TimeZoneId = dl5.timezone ?? string.Empty;
                        if (dl5.singleMeasures != null) ConvertToLocal(dl5.singleMeasures.values);
                        if (dl5.reportMeasures != null) ConvertToLocal(dl5.reportMeasures.values);
                        if (dl5.octaveMeasures != null) ConvertToLocal(dl5.octaveMeasures.values);
                        if (dl5.thirdOctaveMeasures != null) ConvertToLocal(dl5.thirdOctaveMeasures.values);
                        result.Add(dl5);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return result;

        }

        /// <summary>
        /// Returns null when the file is missing, no paths come out of ParseLocalFile, or reading
        /// fails. The extracted folder is deleted in finally whether or not deserialization
        /// succeeded.
        /// </summary>
        public Dl5SoundTimeSerieValueAttachmentLocal LocalParsingWav(string file)
        {
            log.Debug($"Begin - file: {file}");
            string folderToDelete = string.Empty;

            Dl5SoundTimeSerieValueAttachmentLocal result = null;
            try
            {
                if (File.Exists(file))
                {
                    string[] filePaths = ParseLocalFile(file, out folderToDelete);

                    if (filePaths != null && filePaths.Length > 0)
                    {
                        // prima di tutto si usa solo il primo elemento perché di default è ordinato per timeStart
                        result = JsonConvert.DeserializeObject<Dl5SoundTimeSerieValueAttachmentLocal>(File.ReadAllText(filePaths[0]));
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            finally
            {
                if (!string.IsNullOrEmpty(folderToDelete) && Directory.Exists(folderToDelete))
                {
                    Directory.Delete(folderToDelete, true);
                }
            }
            log.Debug($"End");
            return result;
        }

        #endregion

        #region PRIVATE

        /// <summary>
        /// Returns false only when category or SelectedWorkspace is null, and otherwise true once
        /// DownloadChunked returns. An unrecognised kind leaves categoryName empty and the chunk
        /// size at MAX_POINT. Several kinds overwrite DateStart and DateEnd, and those changes
        /// persist into later calls.
        /// </summary>
        public bool DownloadMisura(SoundMeasure category, int categoryIndex, SoundSession selectedSession, bool fromFile = false)
        {
            var result = false;
            var MAX_S = MAX_POINT;
            var categoryName = string.Empty;
            if (category != null && SelectedWorkspace != null)
            {

                switch (category.kind)
                {
                    case SoundTimeSingleMeasure:
                        MAX_S = MAX_POINT_SINGLEMEASURE;
                        // nameof gives the plain property name, here "timeSingleMeasures", which
                        // is the field name passed to DownloadChunked.
                        categoryName = nameof(SelectedWorkspace.timeSingleMeasures);
                        break;
                    case SoundTimeThirdOctaveMeasure:
                        categoryName = nameof(SelectedWorkspace.timeThirdOctaveMeasures);
                        break;
                    case SoundTimeOctaveMeasure:
                        categoryName = nameof(SelectedWorkspace.timeOctaveMeasures);
                        break;
                    case SoundSampleSingleMeasure:
                        MAX_S = MAX_POINT_SAMPLESINGLEMEASURE;
                        // Only sample single measures keep a caller's range; the range is replaced
                        // only when it is empty, for example createdAt to createdAt plus one
                        // minute.
                        if (DateStart == DateEnd)
                        {
                            DateStart = SelectedWorkspace.createdAt;
                            DateEnd = DateStart.AddMinutes(1);
                        }
                        categoryName = nameof(SelectedWorkspace.sampleSingleMeasures);
                        break;

                    case SoundSampleOctaveMeasure:
                        MAX_S = MAX_POINT_SAMPLEOCTAVEMEASURE;
                        // Unlike sample single, the range is always replaced with the first minute
                        // after the workspace's creation.
                        DateStart = SelectedWorkspace.createdAt;
                        DateEnd = DateStart.AddMinutes(1);
                        categoryName = nameof(SelectedWorkspace.sampleOctaveMeasures);
                        break;

                    case SoundSampleThirdOctaveMeasure:
                        MAX_S = MAX_POINT_SAMPLEOCTAVEMEASURE;
                        DateStart = SelectedWorkspace.createdAt;
                        DateEnd = DateStart.AddMinutes(1);
                        categoryName = nameof(SelectedWorkspace.sampleThirdOctaveMeasures);
                        break;
                    case SoundTimeSeries:
                        MAX_S = MAX_POINT_SINGLEMEASURE;
                        DateStart = SelectedWorkspace.createdAt;
                        DateEnd = DateStart.AddMinutes(1);
                        categoryName = nameof(SelectedWorkspace.soundTimeSeries);
                        break;
                    case SoundEventSingleMeasure:
                        {
                            MAX_S = MAX_POINT_SINGLEMEASURE;
                            categoryName = nameof(SelectedWorkspace.eventSingleMeasures);
                            break;
                        }
                    case SoundEventThirdOctaveMeasure:
                        {
                            MAX_S = MAX_POINT_SINGLEMEASURE;
                            categoryName = nameof(SelectedWorkspace.eventThirdOctaveMeasures);

                            break;
                        }
                    case SoundEventStatisticsMeasure:
                        {
                            MAX_S = MAX_POINT_SINGLEMEASURE;
                            categoryName = nameof(SelectedWorkspace.eventStatisticsMeasures);

                            break;
                        }
                    case SoundTimeFFTMeasure:
                        {
                            MAX_S = MAX_POINT;
                            categoryName = nameof(SelectedWorkspace.timeFFTMeasures);

                            break;
                        }
                    case SoundTimeStatisticsMeasure:
                        MAX_S = MAX_POINT;
                        categoryName = nameof(SelectedWorkspace.timeStatisticsMeasures);

                        break;
                    default:
                        break;
                }

                // Computed after the switch, so any reset of DateStart and DateEnd above is what
                // gets converted and reported.
                var dateStart = DateStart.DateTimeToUnixTimeStamp();
                var dateEnd = DateEnd.DateTimeToUnixTimeStamp();
                var loadDateStart = dateStart;
                // The event is raised only for service downloads, with the span dateEnd minus
                // dateStart and the DateTime bounds.
                if (!fromFile)
                {
                    TimestampDownloaded?.Invoke(dateEnd - dateStart, category, DateStart, DateEnd);
                }

                // Example: category id "abc" with timestamps 100 and 160 gives "abc_100_160"; the
                // session id is built the same way from the session's id.
                var misuraId = GetMisuraId(dateStart, dateEnd, category);
                var sessionId = GetSessionId(selectedSession, dateStart, dateEnd);
                Trace.WriteLine($"{DateTime.Now:dd/MM/yyyy HH:mm:ss,fff} start");
                DownloadChunked(category, categoryName, MAX_S, sessionId, selectedSession, loadDateStart, categoryIndex, misuraId);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// A null category still gives an id, for example "_100_160".
        /// </summary>
        public static string GetMisuraId(long filterDateStart, long filterDateEnd, SoundMeasure category)
        {
            return $"{category?.id}_{filterDateStart}_{filterDateEnd}";
        }

        public static string GetSessionId(SoundSession selectedSession, long filterDateStart, long filterDateEnd)
        {
            return $"{selectedSession?.id}_{filterDateStart}_{filterDateEnd}";
        }

        /// <summary>
        /// Takes the text before the first underscore, so "s1_100_160" gives "s1". With no
        /// underscore, or one at index 0, the whole id is returned.
        /// </summary>
        public static string TempIdToSessionId(string id)
        {
            int indexOf = id.IndexOf('_');
            string result = id;
            if (indexOf > 0)
            {
                result = id.Substring(0, indexOf);
            }
            return result;
        }

        #endregion

        #region STATIC

        /// <summary>
        /// The checks run in order and a later match overrides an earlier one, so "BGN REC" gives
        /// IR and any note containing "REV" gives VM. Contains is case-sensitive, while "BKG"
        /// matches only the whole note, ignoring case. When no rule matches, the period decides,
        /// for example note "" with period 30 gives VM.
        /// </summary>
        public static MeasureType GetTypeFromNote(string note, double period)
        {
            MeasureType measureType = 0;
            if (!string.IsNullOrEmpty(note))
            {
                if (note.Contains(@"BGN") || note.Equals(@"BKG", StringComparison.InvariantCultureIgnoreCase))
                {
                    // MISURA IMMISSIONE BASALE
                    measureType = MeasureType.IB;
                }
                if (note.Contains(@"EMIT") || note.Contains(@"EMT"))
                {
                    // MISURA EMISSIONE
                    measureType = MeasureType.EM;
                }
                if (note.Contains(@"REC"))
                {
                    // MISURA IMMISSIONE recettore
                    measureType = MeasureType.IR;
                }
                if (note.Contains(@"REV"))
                {
                    // MISURA velocità macchina
                    measureType = MeasureType.VM;
                }
            }
            if (measureType == 0)
            {
                measureType = GetMeasureType(period, measureType);
            }
            return measureType;
        }

        /// <summary>
        /// Only periods in (0, 31.25] yield VM; zero, negative and larger values return def
        /// unchanged, for example 60 returns def.
        /// </summary>
        public static MeasureType GetMeasureType(double period, MeasureType def)
        {
            MeasureType measureType = def;
            if (0 < period && period <= 31.25)
            {
                // MISURA velocità macchina
                measureType = MeasureType.VM;
            }

            return measureType;
        }

        /// <summary>
        /// Property names are matched case-sensitively, and members typed as object come back as
        /// JsonNode, which DeserializeDynamic and GetDynamicConfigValueAsString can read. The
        /// Unix-milliseconds DateTime converters and NumbertToStringConverter are registered.
        /// </summary>
        private static JsonSerializerOptions CreateSoundSessionJsonOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = false,
                UnknownTypeHandling = JsonUnknownTypeHandling.JsonNode,
                Converters =
                {
                    new UnixMillisecondsDateTimeConverter(),
                    new NullableUnixMillisecondsDateTimeConverter(),
                    new NumbertToStringConverter()
                }
            };
        }

        /// <summary>
        /// Reads string entries of the "required" array from the first embedded resource whose name
        /// ends with "SoundSession.json", dropping blanks. A missing resource or any failure gives
        /// an empty set, and with an empty set HasRequiredSoundSessionProperties accepts any JSON
        /// object.
        /// </summary>
        private static HashSet<string> LoadRequiredSoundSessionProperties()
        {
            try
            {
                string resourceName = Assembly.GetExecutingAssembly().GetManifestResourceNames()
                    .FirstOrDefault(name => name.EndsWith("SoundSession.json", StringComparison.OrdinalIgnoreCase));

                if (!String.IsNullOrEmpty(resourceName))
                {
                    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        using var document = JsonDocument.Parse(stream);
                        if (document.RootElement.TryGetProperty("required", out var requiredElement) &&
                            requiredElement.ValueKind == JsonValueKind.Array)
                        {
                            return requiredElement.EnumerateArray()
                                .Where(item => item.ValueKind == JsonValueKind.String)
                                .Select(item => item.GetString())
                                .Where(item => !string.IsNullOrWhiteSpace(item))
                                .Select(item => item!)
                                .ToHashSet(StringComparer.Ordinal);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Warn(e);
            }

            return new HashSet<string>();
        }

        /// <summary>
        /// Returns true only when the root is an object containing every required name; a property
        /// present with a null value still counts. Unparseable or null input is caught and gives
        /// false.
        /// </summary>
        private static bool HasRequiredSoundSessionProperties(string json)
        {
            try
            {
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                foreach (var property in RequiredSoundSessionProperties)
                {
                    if (!document.RootElement.TryGetProperty(property, out _))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Dispatches on the runtime type: JToken uses Newtonsoft, while JsonNode, JsonElement and
        /// non-blank strings use System.Text.Json with the shared options. Any failure is logged as
        /// a warning and default(T) is returned.
        /// </summary>
        private static T DeserializeDynamic<T>(dynamic source)
        {
            T result = default(T);
            try
            {
                if (source is null)
                {
                    return default;
                }

                if (source is JToken jToken)
                {
                    return jToken.ToObject<T>();
                }

                if (source is JsonNode jsonNode)
                {
                    return System.Text.Json.JsonSerializer.Deserialize<T>(jsonNode, SoundSessionJsonOptions);
                }

                if (source is JsonElement jsonElement)
                {
                    return System.Text.Json.JsonSerializer.Deserialize<T>(jsonElement.GetRawText(), SoundSessionJsonOptions);
                }

                if (source is string jsonText && !string.IsNullOrWhiteSpace(jsonText))
                {
                    return System.Text.Json.JsonSerializer.Deserialize<T>(jsonText, SoundSessionJsonOptions);
                }

                // Other objects, including blank strings, are serialized and read back into T, so
                // the conversion goes through property names.
                var serialized = System.Text.Json.JsonSerializer.Serialize(source, SoundSessionJsonOptions);
                return System.Text.Json.JsonSerializer.Deserialize<T>(serialized, SoundSessionJsonOptions);
            }
            catch (Exception e)
            {
                log.Warn(e);
            }
            return result;
        }

        /// <summary>
        /// Returns null for a null config, a missing JObject key or any exception. Keys missing
        /// from a JsonObject or JsonElement fall through to the dynamic indexer at the end, where a
        /// binder error also ends in null.
        /// </summary>
        private static string GetDynamicConfigValueAsString(dynamic config, string key)
        {
            try
            {
                if (config is null)
                {
                    return null;
                }

                if (config is JObject jObject)
                {
                    return jObject[key]?.ToString();
                }

                if (config is JsonObject jsonObject && jsonObject.TryGetPropertyValue(key, out var jsonNode))
                {
                    return jsonNode?.ToString();
                }

                if (config is JsonElement jsonElement)
                {
                    if (jsonElement.ValueKind == JsonValueKind.Object && jsonElement.TryGetProperty(key, out var property))
                    {
                        return property.ToString();
                    }
                }

                // Used for any other config type through runtime binding, for example a dictionary
                // keyed by string.
                return (string)config[key]?.ToString();
            }
            catch
            {
                return null;
            }
        }

        #endregion

    }
}
