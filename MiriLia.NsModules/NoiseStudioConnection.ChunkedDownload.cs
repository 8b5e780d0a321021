/*
 * Turns a sound session into a Dl5 measurement record, either from a local JSON file or from
 * GraphQL queries against the selected cloud workspace. InitializeDl5 validates and deserializes a
 * JSON file, builds the record with three instrument entries, then passes it through the Set…
 * helpers for each data section present. ParseLocalFile supplies those JSON files: JSON input
 * passes straight through, and other files go through an npm parser into a new temp folder that is
 * recorded for deletion. ChunkMeasure fetches a measure in windows of points, advancing the
 * window after each parsed response. The query methods share state: _execQuery remembers every
 * request text already sent, and DateStart, DateEnd and FirstMeasureTs give the window bounds.
 */
using MiriLia.NsModules.Legacy;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using MiriLia.NsModules.Ns1;
using MiriLia.RavenDb.Entities;
using File = System.IO.File;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        public Dl5 InitializeDl5(string outputFile)
        {
            BaseLogged.log.Debug("Begin");

            Dl5 ret = null;
            try
            {
                BaseLogged.log.Debug($"ReadAllText - file: {outputFile} - start");
                var content = File.ReadAllText(outputFile);
                BaseLogged.log.Debug($"ReadAllText - file: {outputFile} - end");

                // The check runs on the raw text before deserialization, so an invalid file is
                // rejected with an error log and no exception.
                if (!HasRequiredSoundSessionProperties(content))
                {
                    BaseLogged.log.Error($"SoundSession JSON non valido rispetto allo schema base - file: {outputFile}");
                    return null;
                }

                BaseLogged.log.Debug($"DeserializeObject - file: {outputFile} - start");
                SoundSession2 soundSession = JsonSerializer.Deserialize<SoundSession2>(content.Replace("\"timeSeries\": []", "\"timeSeries\": { }"), SoundSessionJsonOptions);
                BaseLogged.log.Debug($"DeserializeObject - file: {outputFile} - end");
                if (soundSession != null)
                {
                    // A session with no createdAt keeps DateTime.MinValue and is stamped with the
                    // local current time instead.
                    DateTime selTimestamp = soundSession.createdAt > DateTime.MinValue ? soundSession.createdAt : DateTime.Now;

                    Dl5 dl5 = new Dl5()
                    {
                        createdAt = selTimestamp,
                        MeasureType = GetTypeFromNote(soundSession.Tag, soundSession.Period),
                        SourcePosition = soundSession.Position,
                        Notes = soundSession.note,
                        File = outputFile,
                        id = soundSession.source,
                        name = Path.GetFileNameWithoutExtension(outputFile),
                        Workspace = "local",
                        Application = soundSession.name ?? string.Empty,
                        timezone = soundSession.timezone ?? "",
                        StrumentiMisurazione = new List<StrumentoMisurazione>
                        {
                            new StrumentoMisurazione {
                                // The reference is split on spaces: "ABC 123" gives model "ABC"
                                // and serial "123". A null reference leaves both null. A reference
                                // with no space makes the [1] lookup throw, so the outer catch
                                // logs it and null is returned.
                                Strumento = StrumentazioneEnum.FonometroOve,
                                Model = soundSession.reference?.Split(' ')[0],
                                SerialNumber = soundSession.reference?.Split(' ')[1]
                            },
                            new StrumentoMisurazione {
                                Strumento = StrumentazioneEnum.Multiplexer,
                                Model = (string)GetDynamicConfigValueAsString(soundSession.config, "preamplifierModel"),
                                SerialNumber = (string)GetDynamicConfigValueAsString(soundSession.config, "preamplifierSerial")
                            },
                            new StrumentoMisurazione {
                                Strumento = StrumentazioneEnum.MicrofonoFonometrico,
                                Model = (string)GetDynamicConfigValueAsString(soundSession.config, "microphoneModel"),
                                SerialNumber = (string)GetDynamicConfigValueAsString(soundSession.config, "microphoneSerial")
                            }
                        }
                    };

                    // ret is assigned before the optional sections. Each Set… helper receives the
                    // current record and its return value replaces ret, in the fixed order: time
                    // series, single, octave, third-octave, markers, events.
                    ret = dl5;
                    
                    // A null list makes the null-conditional Count comparison false, so missing
                    // and empty sections are both skipped.
                    if (soundSession.soundTimeSeries?.Count > 0)
                    {
                        ret.SoundTimeSeries = SetSoundTimeSerie(soundSession, soundSession.soundTimeSeries);
                    }
                    if (soundSession.timeSingleMeasures?.Count > 0)
                    {
                       ret = SetDl5SingleMeasure(ret, soundSession);
                    }
                    if (soundSession.timeOctaveMeasures?.Count > 0)
                    {
                        ret = SetDl5OctaveMeasure(ret, soundSession);
                    }
                    if (soundSession.timeThirdOctaveMeasures?.Count > 0)
                    {
                        ret = SetDl5TOctaveMeasure(ret, soundSession);
                    }
                    if (soundSession.timeSeries?.markers?.Count > 0)
                    {
                        ret = SetDl5Markers(ret, soundSession.timeSeries);
                    }
                    if (soundSession.eventSingleMeasures?.Count > 0)
                    {
                        ret = SetDl5Events(ret, soundSession.eventSingleMeasures);
                    }
                }
            }
            catch (Exception ex)
            {
                // ret is not reset here, so the caller gets null or whatever record had been
                // assigned before the failure.
                BaseLogged.log.Error(ex);
            }
            BaseLogged.log.Debug("End");
            return ret;
        }

        /// <summary>
        /// Returns the JSON files to import. newFolderPath stays empty for JSON input and otherwise
        /// names the temp folder holding the parser output.
        /// </summary>
        private string[] ParseLocalFile(string file, out string newFolderPath)
        {
            BaseLogged.log.Debug($"Begin - file: {file}");
            string[] ret = new string[] { };
            newFolderPath = string.Empty;

            try
            {
                // The comparison ignores case, so "a.json" and "B.JSON" are both returned
                // unchanged as a one-element array.
                if (string.Equals(Path.GetExtension(file), ".JSON", StringComparison.OrdinalIgnoreCase))
                {
                    Array.Resize(ref ret, 1);
                    ret[0] = file;
                }
                else
                {
                    // The parser project is resolved from the folder of the executing assembly,
                    // under LocalParser\file-parser.
                    string runFileLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (!string.IsNullOrEmpty(runFileLocation))
                    {
                        string loc = Path.Combine(runFileLocation, "LocalParser", "file-parser");
                        string tempFolder = Path.GetTempPath();
                        string folderGuid = Guid.NewGuid().ToString();
                        // A fresh GUID folder under the temp path keeps each conversion's output
                        // apart. It is added to _folderToDelete before it is created.
                        newFolderPath = Path.Combine(tempFolder, folderGuid);
                        _folderToDelete.Add(newFolderPath);

                        Directory.CreateDirectory(newFolderPath);
                        // Runs the npm "local" script in the parser folder, passing the input
                        // file, the output folder and a fixed Europe/Rome timezone.
                        Facility.ShellExecute("npm", $"run local -- --input=\"{file}\" --output=\"{newFolderPath}\" --timezone=\"Europe/Rome\"", loc, true, false, true);
                    }
                    // Every .json file under the output folder, at any depth, is returned. If the
                    // assembly folder was empty, newFolderPath is "", GetFiles throws, and the
                    // catch leaves the empty array.
                    ret = Directory.GetFiles(newFolderPath, "*.json", SearchOption.AllDirectories);
                }
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error(ex);
            }

            return ret;
        }

        /// <summary>
        /// Returns DateStart as lastDatetime. The hour count below is computed from the
        /// DateStart–DateEnd span.
        /// </summary>
        private DateTime DownloadChunked(SoundMeasure category, string soundMeasure, int pointlimit, string sessionId, SoundSession selectedSession, long startTimestamp, int categoryIndex, string misuraId)
        {
            BaseLogged.log.Debug($"Begin - categoryIndex: {categoryIndex}");

            var lastDatetime = DateStart;

            try
            {

                // The span is rounded up to whole hours: 90 minutes gives Ceiling(1.5) = 2. A zero
                // span gives 0, which is raised to 1.
                int hours = Convert.ToInt32(Math.Ceiling((DateEnd - DateStart).TotalHours));
                if (hours == 0)
                {
                    hours = 1;
                }

                // The hourly chunks run on a background task (NoiseStudioConnection.MeasureDownload.cs);
                // SoundSessionDownloaded is set when they end.
                DonwloadMeasure(category, soundMeasure, pointlimit, sessionId, selectedSession, DateStart, DateEnd, categoryIndex, misuraId);
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error("", ex);
            }

            BaseLogged.log.Debug("End");
            return lastDatetime;
        }

        /// <summary>
        /// Recupero il timestamp di inizio e di fine
        /// </summary>
        private void GetTimestampsStartEnd(SoundMeasure category, DateTime start, DateTime end, double pointsPerTicks, out long startTimestamp, out long endTimestamp)
        {
            // Zero is left for SoundSampleMeasure and for unset dates. The query builders treat a
            // zero bound as no from/to filter.
            startTimestamp = 0;
            endTimestamp = 0;
            if (category is SoundTimeMeasure ||
                category is SoundTimeSerie ||
                category is SoundEventMeasure)
            {
                // Time-based categories use Unix timestamps, and DateTime.MinValue maps to 0,
                // meaning unbounded.
                startTimestamp = start == DateTime.MinValue ? 0 : start.DateTimeToUnixTimeStamp();
                endTimestamp = end == DateTime.MinValue ? 0 : end.DateTimeToUnixTimeStamp();
            }
            else if (!(category is SoundSampleMeasure))
            {
                // Any other non-sample category is addressed by point index, offset from
                // FirstMeasureTs and scaled by pointsPerTicks.
                startTimestamp = Convert.ToInt64((start.Ticks - FirstMeasureTs.Ticks) / pointsPerTicks);
                endTimestamp = Convert.ToInt64(startTimestamp + (end - start).Ticks * pointsPerTicks);
            }
        }

        /// <summary>
        /// Computes query bounds for the DateStart–DateEnd window, starts ChunkMeasure2 with them
        /// on a thread-pool task, and returns DateStart without waiting for that task.
        /// </summary>
        private DateTime DownloadChunked3(SoundMeasure category, string soundMeasure, int pointlimit, string sessionId, SoundSession selectedSession, long startTimestamp, int categoryIndex, string misuraId)
        {
            DateTime ret = DateStart;

            long endTimestamp;
            try
            {
                DateTime chunkStart = DateStart;
                DateTime chunkEnd = DateEnd;

                // Points per tick over the whole duration: 1,000 values over 10 s (100,000,000
                // ticks) gives 0.00001.
                double pointsPerTicks = (double)category.totalValues / DurataComplessiva.Ticks;
                
                // Time measures are bounded by Unix timestamps. Other categories are bounded by
                // point positions derived from the ratio above.
                if (category is SoundTimeMeasure)
                {
                    startTimestamp = MiriLia.NsUtility.DateTimeExtension.DateTimeToUnixTimeStamp(chunkStart);

                    endTimestamp = MiriLia.NsUtility.DateTimeExtension.DateTimeToUnixTimeStamp(chunkEnd);
                }
                else
                {
                    startTimestamp = Convert.ToInt64((chunkStart.Ticks - FirstMeasureTs.Ticks) / pointsPerTicks);
                    endTimestamp = Convert.ToInt64(startTimestamp + (chunkEnd - chunkStart).Ticks * pointsPerTicks);
                }

                Task.Run(() =>
                {
                    return ChunkMeasure2(category, soundMeasure, pointlimit, sessionId, selectedSession, startTimestamp, endTimestamp);
                });
            }
            catch (Exception ex)
            {
                BaseLogged.log.Error("", ex);
            }

            return ret;
        }

        private async Task<Dl5> _ChunkMeasureAsync(SoundMeasure category, string soundMeasure, int pointlimit, string sessionId, SoundSession selectedSession, long start, long end)
        {
            BaseLogged.log.Debug($"Begin");
            // Names the thread after the measure and its window so trace output can be matched to
            // a chunk.
            Thread.CurrentThread.Name = $"{soundMeasure}_{start.UnixTimeStampToDateTime("").ToString($"dd/MM/yyyy HH:mm:ss,fff")}_{end.UnixTimeStampToDateTime("").ToString($"dd/MM/yyyy HH:mm:ss,fff")}";
            Trace.WriteLine($"thread: {Thread.CurrentThread.Name}");

            Dl5 ret;
            try
            {
                ret = null;
                long lastTimestamp = long.MaxValue;
                int period = int.MaxValue;
                int chunk = 0;
                // Key under which the fetched session is stored in _sessionChunks: session id plus
                // the start and end bounds.
                string chunkId = $"{sessionId}_{start}_{end}";
                
                do
                {
                    string timePoints = "values ";
                    // A time measure with start 0 requests values with no filter. Otherwise, start
                    // 100, end 200 and pointlimit 50 give values (filter:{from:100, to:200,
                    // count:50}), and a zero bound drops its from or to clause.
                    timePoints += category is MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeMeasure && start == 0 ? ""
                           :
                            $"(filter:{{" +
                                $"{(start == 0 ? "" : $"from:{start}, ")}" +
                                $"{(end == 0 ? "" : $"to:{end}, ")}" +
                                $"count:{pointlimit}" +
                            $"}})";

                    var request = $"{{" +
                            $"viewer{{" +
                                $"workspace(id:\"{SelectedWorkspace?.id}\"){{" +
                                    $"soundSession(id:\"{selectedSession.id}\"){{" +
                                        $"timezone " +
                                        $"config " +
                                        $"{soundMeasure}{{" +
                                            $"config " +
                                            $"pointLimit " +
                                            $"totalValues " +
                                            $"{timePoints}" +
                                        $"}}" +
                                    $"}}" +
                                $"}}" +
                            $"}}" +
                        $"}}";

                    // The full request text is the key in _execQuery, so a query already sent by
                    // any earlier call is skipped, as is every query when no user is logged in.
                    if (!_execQuery.Contains(request) && LoggedUser != null)
                    {
                        BaseLogged.log.Debug($"query: {request}");
                        _execQuery.Add(request);
                        var queryResult = await MiriLia.NsUtility.GraphQL.SendGraphQLQuery<Query>(request, LoggedUser?.Client.Url, LoggedUser.Token);
                        if (queryResult?.Data?.viewer?.workspace?.soundSession != null)
                        {
                            _sessionChunks.Add(chunkId, queryResult.Data.viewer.workspace.soundSession);
                        }
                        chunk++;
                    }

                } while (ret != null && (ret != null && lastTimestamp + period < end));

            }
            catch (Exception ex)
            {
                ret = null;
                BaseLogged.log.Error($"", ex);
            }

            BaseLogged.log.Debug($"End");
            return ret;
        }

        /// <summary>
        /// This runs synchronously and blocks on the GraphQL task. It returns the
        /// last parsed record, or null when nothing was parsed, a request repeated, or an exception
        /// occurred.
        /// </summary>
        private Dl5 ChunkMeasure(SoundMeasure category, string soundMeasure, int pointlimit, string sessionId, SoundSession selectedSession, long start, long end)
        {
            BaseLogged.log.Debug($"Begin");
            Thread.CurrentThread.Name = $"{soundMeasure}_{start.UnixTimeStampToDateTime("").ToString($"dd/MM/yyyy HH:mm:ss,fff")}_{end.UnixTimeStampToDateTime("").ToString($"dd/MM/yyyy HH:mm:ss,fff")}";
            Trace.WriteLine($"thread: {Thread.CurrentThread.Name}");

            Dl5 dl5;
            DateTime[] timestampedMeasureValue = new DateTime[] { };

            try
            {
                dl5 = null;
                long lastTimestamp = long.MaxValue;
                int period = int.MaxValue;
                int chunk = 0;
                long chunkStart = start;
                do
                {
                    string timePoints = "values ";
                    timePoints += category is MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeMeasure && start == 0 ? ""
                           :
                            $"(filter:{{" +
                                $"{(start == 0 ? "" : $"from:{start}, ")}" +
                                $"{(end == 0 ? "" : $"to:{end}, ")}" +
                                $"count:{pointlimit}" +
                            $"}})";

                    // A time series asks only for session metadata and series ranges. Other
                    // categories ask for the measure's config, point limit, total count and the
                    // filtered values.
                    var values = category is MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeSerie ? "id name source minTimestamp maxTimestamp config note soundTimeSeries {id name values {from to } }" :
                        $"config " +
                        $"{soundMeasure}{{" +
                            $"config " +
                            $"pointLimit " +
                            $"totalValues " +
                            $"{timePoints}" +
                        $"}}";

                    var attachments = $"attachments {{" +
                                $"name " +
                                $"filename " +
                                $"type " +
                                $"metadata " +
                                $"url " +
                            $"}}";

                    var request = $"{{" +
                            $"viewer{{" +
                                $"workspace(id:\"{SelectedWorkspace?.id}\"){{" +
                                    $"soundSession(id:\"{selectedSession.id}\"){{" +
                                        $"timezone " +
                                        $"{attachments}" +
                                        $"{values}" +
                                    $"}}" +
                                $"}}" +
                            $"}}" +
                        $"}}";

                    // This also ends the loop when start did not advance, for example after an
                    // unparsed response, because the rebuilt request text is then identical. Since
                    // _execQuery persists across calls, a repeat of an earlier call's query stops
                    // at once.
                    if (_execQuery.Contains(request))
                    {
                        break;
                    }

                    if (LoggedUser?.Client == null)
                    {
                        break;
                    }

                    BaseLogged.log.Debug($"query: {request}");
                    _execQuery.Add(request);
                    // .Result blocks this thread until the query completes. A failure surfaces as
                    // an exception caught below, which returns null.
                    var queryResult = MiriLia.NsUtility.GraphQL.SendGraphQLQuery<Query>(request, LoggedUser.Client.Url, LoggedUser.Token).Result;

                    if (queryResult?.Data?.viewer?.workspace?.soundSession != null)
                    {
                        SoundSession session = queryResult.Data.viewer.workspace.soundSession;

                        // ParseSession receives the period from the previous chunk. Its tuple
                        // gives the record (Item1), the new period (Item2) and the timestamps
                        // parsed (Item4), whose maximum drives the next window.
                        var parsed = ParseSession(category, sessionId, selectedSession, timestampedMeasureValue, period, session);

                        if (parsed.Item1 != null)
                        {
                            period = parsed.Item2;
                            dl5 = parsed.Item1;
                            DateTime maxDate = parsed.Item4.Max();
                            if (category is SoundTimeMeasure)
                            {
                                // The ticks are kept and the kind is set to Unspecified before
                                // conversion. The next start is one tick after the latest point,
                                // so that point is not requested again.
                                maxDate = new DateTime(maxDate.Ticks, DateTimeKind.Unspecified);
                                lastTimestamp = maxDate.DateTimeToUnixTimeStamp();
                                start = (maxDate + TimeSpan.FromTicks(1)).DateTimeToUnixTimeStamp();
                            }
                            else
                            {
                                // Point-indexed windows advance by pointlimit per chunk from the
                                // original start: with chunkStart 0 and pointlimit 500, chunk 0
                                // moves start to 500 and chunk 1 moves it to 1000. The loop stops
                                // once start passes end.
                                start = chunkStart + (chunk + 1) * pointlimit;
                                if (start > end)
                                {
                                    break;
                                }
                            }
                            dl5.maxTimestamp = maxDate;
                        }
                    }
                    chunk++;
                } while (dl5 != null && (dl5 != null && lastTimestamp + period < end && dl5.maxTimestamp > DateTime.MinValue));
            }
            catch (Exception ex)
            {
                dl5 = null;
                BaseLogged.log.Error($"", ex);
            }

            BaseLogged.log.Debug($"End");
            return dl5;
        }
    }
}
