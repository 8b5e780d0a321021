/*
 * Pages through one measure of a sound session. Each pass builds a GraphQL query with a
 * from/to/count filter, sends it once per distinct query text, and hands every returned series to
 * ParseMisura2. The parser gives back the result object and the newest timestamp of each series.
 * Those timestamps are kept across chunks in maxTimeStamps by series index, so each series
 * continues from where the previous chunk stopped. For time measures the next start follows the
 * newest timestamp of the series with the smallest period; for other measures it moves on by
 * pointlimit per chunk.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using MiriLia.NsAnalysis.Model;
using MiriLia.NsModules.Expire;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;
using MiriLia.NsUtility;
using GraphQLCodeGen.Model;
using Newtonsoft.Json;
using NodaTime.Text;
using NsUtility;
using Raven.Client.Documents.Indexes;
using SoundSession = MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSession;

namespace MiriLia.NsModules {
	public partial class NoiseStudioConnection : BaseLogged {
		/// <summary>
		/// start and end are Unix timestamps; the method returns the last parsed Dl5, or null when
		/// nothing was parsed or an exception occurred.
		/// </summary>
		private async Task<Dl5> ChunkMeasure2(SoundMeasure category, string soundMeasure, int pointlimit, string sessionId, SoundSession selectedSession, long start, long end) {
			// Names the running thread after the measure and its time window so trace output from
			// parallel chunks can be told apart.
			Thread.CurrentThread.Name = soundMeasure + "_" + start.UnixTimeStampToDateTime().ToString("dd/MM/yyyy HH:mm:ss,fff") + "_" + end.UnixTimeStampToDateTime().ToString("dd/MM/yyyy HH:mm:ss,fff");
			Trace.WriteLine("thread: " + Thread.CurrentThread.Name);
			DateTime[] maxTimeStamps = [];
			Dl5 ret;
			try {
				ret = null;
				// Both start at their maximum so the first real period replaces period;
				// lastTimestamp is only updated for time measures.
				var lastTimestamp = long.MaxValue;
				var period = int.MaxValue;
				var indexMinPeriod = 0;
				var chunk = 0;
				var initial = start;
				do {
					var values = "values ";
					// A time measure starting at 0 gets no filter; otherwise start 1000, end 5000,
					// pointlimit 500 yields "values (filter:{from:1000, to:5000, count:500})".
					values += category is SoundTimeMeasure && start == 0 ? "" :
						$"(filter:{{from:{start}, " +
						$"to:{end}, " +
						$"count:{pointlimit}" +
						"})";

					var query =
						@"{viewer{workspace(id:""" + SelectedWorkspace?.id + @"""){soundSession(id:""" + selectedSession.id + @"""){timezone " + soundMeasure +
						@"{config pointLimit totalValues " + values +
						@"}}}}}";
					// _execQuery remembers every query text already sent, so an identical query is
					// not sent again, and chunk only advances when a query is sent.
					if (!_execQuery.Contains(query)) {
						_execQuery.Add(query);
						var response = await MiriLia.NsUtility.GraphQL.SendGraphQLQuery<Query>(query, LoggedUser?.Client.Url, LoggedUser?.Token);
						if (response?.Data?.viewer?.workspace?.soundSession != null) {
							var sound = response.Data.viewer.workspace.soundSession;
							if (sound.timeSingleMeasures?.Count > 0) {
								// The array is sized by the first non-empty series list and then
								// reused by later lists and later chunks, with index i standing
								// for the i-th series.
								if (maxTimeStamps.Length == 0) {
									maxTimeStamps = new DateTime[sound.timeSingleMeasures.Count];
								}
								for (int i = 0; i < sound.timeSingleMeasures.Count; i++) {
									var m = sound.timeSingleMeasures[i];
									// The series' previous newest timestamp is passed in so
									// parsing continues from it.
									var tempRet = await ParseMisura2(category, sessionId, selectedSession, m, maxTimeStamps[i]);
									if (tempRet != null) {
										ret = tempRet.Dl5;
										maxTimeStamps[i] = tempRet.MaxTimeStamp;
										// Tracks the smallest config period and its series index;
										// that series drives the next start.
										var tempPeriod = m!.config![0]["period"];
										if (tempPeriod < period) {
											period = tempPeriod;
											indexMinPeriod = i;
										}
									}
								}
							}

							if (sound.sampleSingleMeasures?.Count > 0) {
								if (maxTimeStamps.Length == 0) {
									maxTimeStamps = new DateTime[sound.sampleSingleMeasures.Count];
								}
								for (int i = 0; i < sound.sampleSingleMeasures.Count; i++) {
									var m = sound.sampleSingleMeasures[i];
									var tempRet = await ParseMisura2(category, sessionId, selectedSession, m, maxTimeStamps[i]);
									if (tempRet != null) {
										ret = tempRet.Dl5;
										maxTimeStamps[i] = tempRet.MaxTimeStamp;
										var tempPeriod = m!.config![0]["period"];
										if (tempPeriod < period) {
											period = tempPeriod;
											indexMinPeriod = i;
										}
									}
								}
							}

							if (sound.timeOctaveMeasures?.Count > 0) {
								if (maxTimeStamps.Length == 0) {
									maxTimeStamps = new DateTime[sound.timeOctaveMeasures.Count];
								}
								for (int i = 0; i < sound.timeOctaveMeasures.Count; i++) {
									var m = sound.timeOctaveMeasures[i];
									// Here the period is read before parsing, but it only counts
									// when parsing returned a result.
									var tempPeriod = m!.config![0]["period"];
									var tempRet = await ParseMisura2(category, sessionId, selectedSession, m, maxTimeStamps[i]);
									if (tempRet != null) {
										ret = tempRet.Dl5;
										if (tempPeriod < period) {
											period = tempPeriod;
											indexMinPeriod = i;
										}
										maxTimeStamps[i] = tempRet.MaxTimeStamp;
									}
								}
							}

							if (sound.timeThirdOctaveMeasures?.Count > 0) {
								if (maxTimeStamps.Length == 0) {
									maxTimeStamps = new DateTime[sound.timeThirdOctaveMeasures.Count];
								}
								for (int i = 0; i < sound.timeThirdOctaveMeasures.Count; i++) {
									var m = sound.timeThirdOctaveMeasures[i];
									var tempPeriod = m!.config![0]["period"];
									var tempRet = await ParseMisura2(category, sessionId, selectedSession, m, maxTimeStamps[i]);
									if (tempRet != null) {
										ret = tempRet.Dl5;
										if (tempPeriod < period) {
											period = tempPeriod;
											indexMinPeriod = i;
										}
										maxTimeStamps[i] = tempRet.MaxTimeStamp;
									}
								}
							}

							if (ret != null) {
								if (category is SoundTimeMeasure) {
									var stampDate = maxTimeStamps[indexMinPeriod];
									// The timestamp is given Unspecified kind before conversion,
									// and the next start is one tick after it.
									stampDate = new DateTime(stampDate.Ticks, DateTimeKind.Unspecified);
									lastTimestamp = stampDate.DateTimeToUnixTimeStamp();
									start = stampDate.Add(TimeSpan.FromTicks(1)).DateTimeToUnixTimeStamp();
								}
								else {
									// With initial 1000 and pointlimit 500, chunk 0 gives 1500 and
									// chunk 1 gives 2000; the loop stops once start passes end.
									start = initial + ((chunk + 1) * pointlimit);
									if (start > end) {
										break;
									}
								}
							}
						}

						chunk++;
					}
					else {
						break;
					}
				} while (ret != null && ret != null && lastTimestamp + period < end);
			}
			catch (Exception e) {
				// Any exception discards partial results and is logged.
				ret = null;
				log.Error("", e);
			}

			return ret;
		}
	}
}
