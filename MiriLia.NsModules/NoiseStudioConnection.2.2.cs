using System.Diagnostics;
using System.Drawing;
using MiriLia.NsModules.Model.Dl5;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using GraphQL;
using Newtonsoft.Json;
using NsLegacy.Model;
using Point = System.Drawing.Point;
using Config = MiriLia.NsModules.Model.Dl5.Config;
using SoundMeasure = MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundMeasure;
using SoundSession = MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSession;
using SoundSessionAttachment = MiriLia.NsModules.Model.Dl5.SoundSessionAttachment;

namespace MiriLia.NsModules;

/// <summary>
/// classe astrazione
/// </summary>
public partial class NoiseStudioConnection : BaseLogged
{
    private DateTime DownloadChunked3(SoundMeasure category, string soundMeasure, int pointlimit, string sessionId,
        SoundSession selectedSession, long startTimestamp, int categoryIndex, string misuraId)
    {
        var currentDateStart = DateStart;
        var currentDateEnd = DateStart;
        try
        {
            currentDateStart = DateStart;
            currentDateEnd = DateEnd;

            var dlta = (double)category.totalValues / (double)DurataComplessiva.Ticks;
            startTimestamp = category is SoundTimeMeasure
                ? currentDateStart.DateTimeToUnixTimeStamp()
                : Convert.ToInt64((currentDateStart.Ticks - FirstMeasureTs.Ticks) * dlta);
            var endTimestamp = category is SoundTimeMeasure
                ? currentDateEnd.DateTimeToUnixTimeStamp()
                : Convert.ToInt64(startTimestamp + ((currentDateEnd - currentDateStart).Ticks * dlta));

            Task.Run(async () =>
            {
                return await ChunkMeasure2(category, soundMeasure, pointlimit, sessionId, selectedSession,
                    startTimestamp, endTimestamp);
            });
        }
        catch (Exception exc)
        {
            log.Error("",exc);
        }
        return currentDateStart;
    }

    private async Task<Dl5.Dl5?> _ChunkMeasureAsync(SoundMeasure category, string soundMeasure, int pointlimit,
        string sessionId,
        SoundSession selectedSession, long start, long end)
    {
        log.Debug("Begin");
        Thread.CurrentThread.Name = soundMeasure + "_" +
                                    start.UnixTimeStampToDateTime().ToString("dd/MM/yyyy HH:mm:ss,fff") + "_" +
                                    end.UnixTimeStampToDateTime().ToString("dd/MM/yyyy HH:mm:ss,fff");
        Trace.WriteLine("thread: " + Thread.CurrentThread.Name);
        var maxTimeStamps = new DateTime[0];
        Dl5.Dl5? ret;

        try
        {
            ret = null;
            var lastTimestamp = long.MaxValue;

            var period = int.MaxValue;
            int chunk = 0;

            string chunkId = $"{sessionId}_{start}_{end}";
            
            do
            {
                var valuesQuery = "values ";
                if (category is SoundTimeMeasure && start == 0)
                    valuesQuery += "";
                else
                    valuesQuery += "(filter:{" +
                                   (start == 0 ? "" : $"from:{start}, ") +
                                   (end == 0 ? "" : $"to:{end}, ") +
                                   $"count:{pointlimit}" +
                                   "})";

                var query2 =
                    "{viewer{workspace(id:\"" + SelectedWorkspace?.id + "\"){soundSession(id:\"" + selectedSession.id +
                    "\"){timezone " +
                    $"config {soundMeasure + "{" +
                              $"config pointLimit totalValues {valuesQuery}" +
                              "}"}" +
                    "}}}}";

                if (!_execQuery.Contains(query2) && LoggedUser!=null)
                {
                    log.Debug("query: " + query2);
                    _execQuery.Add(query2);

                    var graphClient = await NsUtility.GraphQL.SendGraphQLQuery<Query>(query2, LoggedUser?.Client.Url,
                        LoggedUser.Token);
                    if (graphClient?.Data?.viewer?.workspace?.soundSession != null)
                    {
                        _sessionChunks.Add(chunkId,graphClient.Data.viewer.workspace.soundSession);
                    }

                    chunk++;
                }
            } while (ret != null && (ret != null && lastTimestamp + period < end));
        }
        catch (Exception exc)
        {
            ret = null;
            log.Error("",exc);
        }

        log.Debug("End");

        return ret;
    }

        
    private Dl5.Dl5? ChunkMeasure(SoundMeasure category, string soundMeasure, int pointlimit, string sessionId,
        SoundSession selectedSession, long start, long end)
    {
        log.Debug("Begin");
        Thread.CurrentThread.Name = soundMeasure + "_" +
                                    start.UnixTimeStampToDateTime().ToString("dd/MM/yyyy HH:mm:ss,fff") + "_" +
                                    end.UnixTimeStampToDateTime().ToString("dd/MM/yyyy HH:mm:ss,fff");
        Trace.WriteLine("thread: " + Thread.CurrentThread.Name);
        Dl5.Dl5? ret;
        var maxTimeStamps = new DateTime[0];
        try
        {
            ret = null;
            var lastTimestamp = long.MaxValue;

            var period = int.MaxValue;
            int chunk = 0;
            var start2 = start;
            do
            {
                var valuesQuery = "values ";
                if (category is SoundTimeMeasure && start == 0)
                    valuesQuery += "";
                else
                    valuesQuery += "(filter:{" +
                                   (start == 0 ? "" : $"from:{start}, ") +
                                   (end == 0 ? "" : $"to:{end}, ") +
                                   $"count:{pointlimit}" +
                                   "})";
                var dataquery = category is SoundTimeSerie
                    ? "id name source minTimestamp maxTimestamp config note soundTimeSeries {id name values {from to } }"
                    : "config " + soundMeasure + "{" +
                      $"config pointLimit totalValues {valuesQuery}" +
                      "}";

                var attachments = "attachments {name filename type metadata url }";

                var query2 =
                    $"{{viewer{{workspace(id:\"{SelectedWorkspace?.id}\"){{soundSession(id:\"{selectedSession.id}\"){{timezone {attachments}{dataquery}}}}}}}}}";

                if (_execQuery.Contains(query2))
                    break;

                if (LoggedUser?.Client == null)
                    break;
                
                log.Debug("query: " + query2);
                _execQuery.Add(query2);

                var graphClient = NsUtility.GraphQL.SendGraphQLQuery<Query>(query2, LoggedUser.Client.Url,
                        LoggedUser.Token)
                    .Result;
                    if (graphClient?.Data?.viewer?.workspace?.soundSession != null)
                    {
                        var sound = graphClient.Data.viewer.workspace.soundSession;

                        var parsed = ParseSession(category,
                            sessionId,
                            selectedSession, maxTimeStamps, period, sound);

                        if (parsed.ret != null)
                        {
                            period = parsed.period;
                            ret = parsed.ret;
                            var maxDateTime = parsed.maxTimeStamps.Max();
                            if (category is SoundTimeMeasure)
                            {
                                maxDateTime = new DateTime(maxDateTime.Ticks, DateTimeKind.Unspecified);
                                lastTimestamp = maxDateTime.DateTimeToUnixTimeStamp();
                                start = (maxDateTime + TimeSpan.FromTicks(1)).DateTimeToUnixTimeStamp();
                            }
                            else
                            {
                                start = start2 + ((chunk + 1) * pointlimit);
                                if (start > end)
                                    break;
                            }

                            ret.maxTimestamp = maxDateTime;
                        }
                    }

                    chunk++;
                
            } while (ret != null && (ret != null && lastTimestamp + period < end));
        }
        catch (Exception exc)
        {
            ret = null;
            log.Error("",exc);
        }

        log.Debug("End");

        return ret;
    }

    private (Dl5.Dl5? ret, int period,int chunk, DateTime[] maxTimeStamps) ParseSession(SoundMeasure category, string sessionId,
        SoundSession selectedSession, DateTime[] maxTimeStamps, int period,
        SoundSession sound)
    {
        log.Debug("Begin");
        var tuple = (ret:(Dl5.Dl5?)null, chunk : 0, period : 0, maxTimeStamps);
        if (sound.timeSingleMeasures?.Count > 0)
        {
            tuple = ParseMeasures<SoundTimeMeasure>(maxTimeStamps, category, sessionId, selectedSession,
                period, sound.timeSingleMeasures);
        }
        else if (sound.sampleSingleMeasures?.Count > 0)
        {
            tuple = ParseMeasures<SoundSampleMeasure>(maxTimeStamps, category, sessionId, selectedSession, period, sound.sampleSingleMeasures);
        }
        else if (sound.timeOctaveMeasures?.Count > 0)
        {
            tuple = ParseMeasures<SoundTimeMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,
                sound.timeOctaveMeasures);
        }
        else if (sound.sampleOctaveMeasures?.Count > 0)
        {
            tuple = ParseMeasures<SoundSampleMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,
                sound.sampleOctaveMeasures);
        }
        else if (sound.sampleThirdOctaveMeasures?.Count > 0)
        {
            tuple = ParseMeasures<SoundSampleMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,
                sound.sampleThirdOctaveMeasures);
        }
        else if (sound.timeThirdOctaveMeasures?.Count > 0)
        {
            tuple = ParseMeasures<SoundTimeMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,
                sound.timeThirdOctaveMeasures);
        }
        else if (sound.soundTimeSeries?.Count > 0)
        {
            tuple = ParseMeasures<SoundTimeSerie>(maxTimeStamps, category, sessionId, selectedSession, period,  
                sound.soundTimeSeries);
        }

        else if (sound.eventSingleMeasures?.Count > 0)
        {
            tuple = ParseMeasures<SoundEventMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,  
                sound.eventSingleMeasures);
        }
        else if (sound.eventThirdOctaveMeasures?.Count > 0)
        {
            tuple = ParseMeasures<SoundEventMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,  
                sound.eventThirdOctaveMeasures);
        }
        else if (sound.eventStatisticsMeasures?.Count > 0)
        {
            tuple = ParseMeasures<SoundEventMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,  
                sound.eventStatisticsMeasures);
        }
        else if (sound.timeFFTMeasures?.Count > 0)
        {
            tuple = ParseMeasures<SoundTimeMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,  
                sound.timeFFTMeasures);
        }
        else if (sound.timeStatisticsMeasures?.Count > 0)
        {
            tuple = ParseMeasures<SoundTimeMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,  
                sound.timeStatisticsMeasures);
        }

        if (tuple.Item1 != null)
        {
            if (tuple.Item1.config == null)
            {
                try
                {
                    var config = Convert.ToString(sound.config);
                    if(config!=null)
                        tuple.Item1.config = JsonConvert.DeserializeObject<Config>(config);
                }
                catch (Exception exc)
                {
                    log.Error(exc);
                }
            }

            try
            {
                AddAttachments(sound.attachments, tuple.Item1);
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        log.Debug("End");

        return tuple;
    }

    private void AddAttachments(List<Model.GraphQLCodeGen.Types.SoundSessionAttachment>? attachments, Dl5.Dl5 dl5)
    {
        foreach (var a in attachments)
        {
            if (!dl5.Attachments.Any(a2 => a2.Name == a.name))
            {
                SoundSessionAttachmentMetadata? metadata=null;
                var meta = Convert.ToString(a.metadata);
                if (meta != null)
                {
                    metadata = JsonConvert.DeserializeObject<SoundSessionAttachmentMetadata>(meta);
                }

                var a1 = new Dl5.SoundSessionAttachment
                {
                    FileName = a.filename,
                    Metadata = metadata,
                    Name = a.name,
                    Type = a.type,
                    Url = a.url,
                };
                
                dl5.Attachments.Add(a1);
            }
        }
    }

    private async Task<(Dl5.Dl5 ret, int period,int chunk, DateTime[] maxTimeStamps)> ParseSession2(SoundMeasure category, string sessionId,
        SoundSession selectedSession, DateTime[] maxTimeStamps, int period,
        SoundSession sound)
    {
        log.Debug("Begin");
        var tuple = (ret:(Dl5.Dl5)null, chunk : 0, period : 0, maxTimeStamps);
        if (sound.timeSingleMeasures?.Count > 0)
        {
            tuple = await ParseMeasures2<SoundTimeMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,  
                sound.timeSingleMeasures);
        }
        else if (sound.sampleSingleMeasures?.Count > 0)
        {
            tuple = await ParseMeasures2<SoundSampleMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,
                sound.sampleSingleMeasures);
        }
        else if (sound.timeOctaveMeasures?.Count > 0)
        {
            tuple = await ParseMeasures2<SoundTimeMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,
                sound.timeOctaveMeasures); 
        }
        else if (sound.sampleOctaveMeasures?.Count > 0)
        {
            tuple = await ParseMeasures2<SoundSampleMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,
                sound.sampleOctaveMeasures);
        }
        else if (sound.sampleThirdOctaveMeasures?.Count > 0)
        {
            tuple = await ParseMeasures2<SoundSampleMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,  
                sound.sampleThirdOctaveMeasures);
        }
        else if (sound.timeThirdOctaveMeasures?.Count > 0)
        {
            tuple = await ParseMeasures2<SoundTimeMeasure>(maxTimeStamps, category, sessionId, selectedSession, period,  
                sound.timeThirdOctaveMeasures);
        }

        if (tuple.Item1 != null && tuple.Item1.config == null)
        {
            try
            {
                var config = Convert.ToString(sound.config);
                if(config!=null)
                    tuple.Item1.config = JsonConvert.DeserializeObject<Config>(config);
            }
            catch (Exception exc)
            {
                log.Error(exc);
            }
        }
        log.Debug("End");

        return tuple;
    }
}
