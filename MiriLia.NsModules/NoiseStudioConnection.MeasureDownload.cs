/*
 * Fetches a sound session's time series over GraphQL and downloads measure data one hour at a
 * time, raising events as data arrives. GetSoundTimeSerieValue builds a query from escaped ids and
 * returns each series' values keyed by series id. _InitializeDl5 decodes a Base64 MessagePack
 * payload to JSON and hands it to InitializeDl5. DonwloadMeasure walks the DateStart to DateEnd
 * range in one-hour windows on a background task, calling ChunkMeasure for each window, then
 * signals the end through EndDownload, MeasureDownloaded and SoundSessionDownloaded.
 */
using MiriLia.NsModules.Model;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using MessagePack;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MiriLia.NsModules
{
    public partial class NoiseStudioConnection : BaseLogged
    {
        public async Task<Dictionary<string, List<SoundTimeSerieValue>>> GetSoundTimeSerieValue(string workspaceId, string sessionId)
        {
            log.Debug("Begin");

            Dictionary<string, List<SoundTimeSerieValue>>? soundTimeSeries = new Dictionary<string, List<SoundTimeSerieValue>>();
            try
            {
                string requestquery = "{viewer{workspace(id:\"" + EscapeGraphQLString(workspaceId) + "\"){soundSession(id:\"" + EscapeGraphQLString(sessionId) + "\") " +
                    $"{{soundTimeSeries{{id name values {{from to attachments {{name metadata url}}}}}}}}}}}}}}";
                var queryresponse = await MiriLia.NsUtility.GraphQL.SendGraphQLQuery<Query>(requestquery, LoggedUser?.Client.Url, LoggedUser?.Token);
                // ToDictionary throws on a duplicate series id; the catch logs it and the method
                // returns the still-empty dictionary.
                soundTimeSeries = queryresponse?.Data?.viewer?.workspace?.soundSession?.soundTimeSeries?.ToDictionary(sts => sts.id, sts => sts.values);
                return soundTimeSeries;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            // Reached only after an exception, because the success path returns inside the try.
            log.Debug("End");
            return soundTimeSeries;
        }

        private static string EscapeGraphQLString(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: a"b becomes a\"b.
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        async Task<InitDl5Response> _InitializeDl5(SoundMeasure misura, DateTime maxMeasureTimeStamp, SoundMeasure category, string sessionId, SoundSession selectedSession)
        {
            log.Debug("Begin");
            using System.IO.MemoryStream stream = new System.IO.MemoryStream((misura is MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeMeasure) ? Convert.FromBase64String(((MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeMeasure)misura).values.ToString()) : Convert.FromBase64String(((MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSampleMeasure)misura).values.ToString()));
            using MessagePackStreamReader reader = new MessagePackStreamReader(stream);
            // Only the first MessagePack object in the stream is read.
            ReadOnlySequence<byte>? sequence = await reader.ReadAsync(default(CancellationToken));
            // GetValueOrDefault turns a null read result into an empty sequence before conversion.
            string json = MessagePackSerializer.ConvertToJson(sequence.GetValueOrDefault());
            long lastTimestamp = 0;
            // DateTime.MinValue means no previous timestamp, so lastTimestamp stays 0.
            if (maxMeasureTimeStamp > DateTime.MinValue)
                lastTimestamp = DateTimeExtension.DateTimeToUnixTimeStamp(maxMeasureTimeStamp);
            dynamic result = this.InitializeDl5(json, misura.config.ToString(), category, sessionId, selectedSession, lastTimestamp, MeasureType, SourcePosition);
            log.Debug("End");
            return result;
        }

        public async void DonwloadMeasure(MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundMeasure category, string soundMeasure, int pointlimit, string sessionId, SoundSession selectedSession, DateTime start, DateTime end, int categoryIndex, string misuraId)
        {
            long startTimestamp;
            DateTime lastDatetime = DateTime.MinValue;
            // Uses the DateStart and DateEnd properties and rounds up, so a 2.5-hour range gives 3
            // windows.
            int hours = (int)Math.Ceiling(DateEnd.Subtract(DateStart).TotalHours);

            var t = Task.Run(() =>
            {
                // Reset makes waiters block until the continuation calls Set.
                SoundSessionDownloaded.Reset();
                Thread.CurrentThread.Name = "HourThread";
                // Ratio of the category's total values to the total duration in ticks, passed to
                // GetTimestampsStartEnd for each window.
                double microPuntiPerTick = (double)category.totalValues / (double)DurataComplessiva.Ticks;

                for (int i = 0; i < hours; i++)
                {
                    DateTime hour1 = DateStart + TimeSpan.FromHours(i);
                    // Ends one tick before the next hour, so windows such as 10:00 to
                    // 10:59:59.9999999 never overlap.
                    DateTime hour2 = hour1 + TimeSpan.FromHours(1) - TimeSpan.FromTicks(1);

                    // The last window is clamped to one tick past DateEnd.
                    if (hour2 >= DateEnd)
                        hour2 = DateEnd.AddTicks(1);

                    GetTimestampsStartEnd(category, hour1, hour2, microPuntiPerTick, out startTimestamp, out long endTimestamp);

                    // A null result for a window is skipped.
                    Dl5 dl5Max = ChunkMeasure(category, soundMeasure, pointlimit, sessionId, selectedSession, startTimestamp, endTimestamp);
                    if (dl5Max != null)
                    {
                        dl5Max.createdAt = selectedSession.recordDate;
                        dl5Max.minTimestamp = DateStart;

                        // ChunkDownloaded fires only when the newest timestamp advances, and
                        // receives the previous lastDatetime; the final value is later passed to
                        // MeasureDownloaded.
                        if (dl5Max.maxTimestamp > lastDatetime)
                        {
                            ChunkDownloaded?.Invoke(dl5Max.maxTimestamp, TimeZoneId, lastDatetime);
                            lastDatetime = dl5Max.maxTimestamp;
                        }
                    }
                }
            });

            // The continuation runs whether the hourly task finishes or faults, so EndDownload
            // and SoundSessionDownloaded.Set always follow the loop; MeasureDownloaded fires only
            // when the loop completed without a fault.
            await t.ContinueWith((task) =>
            {
                Trace.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss,fff") + " end 0");
                if (task.IsFaulted)
                    log.Error(task.Exception);
                EndDownload?.Invoke();

                Trace.WriteLine(sessionId + " - " + misuraId);
                if (!task.IsFaulted)
                    MeasureDownloaded?.Invoke(lastDatetime, DateEnd, categoryIndex, misuraId, sessionId);
                SoundSessionDownloaded.Set();
            });
        }
    }
}
