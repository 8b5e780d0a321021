/*
 * Turns a fetched sound session into a measurement record by handing the first non-empty measure
 * list, in a fixed priority order, to a parser. When the parser leaves the record's config null,
 * it is filled from the session's JSON config. ParseSession checks twelve kinds of list and also
 * merges the session's attachments. ParseSession2 awaits an async parser, checks only the first
 * six kinds and does not touch attachments. Errors in the config and attachment steps are logged
 * rather than thrown, so a parsed record is still returned.
 */
using System.Diagnostics;
using MiriLia.NsUtility;
using GraphQL;
using NodaTime;
using Newtonsoft.Json;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;

using Path = System.IO.Path;
using Config = MiriLia.NsModules.Model.Dl5.Config;

namespace MiriLia.NsModules;

public partial class NoiseStudioConnection : BaseLogged
{
	/// <summary>
	/// The result starts as (null, 0, 0, maxTimeStamps), so a session with no populated list hands
	/// the caller's timestamps back unchanged.
	/// </summary>
	private (Dl5?, int, int, DateTime[]) ParseSession(SoundMeasure category, string sessionId,
		SoundSession selectedSession, DateTime[] maxTimeStamps, int period, SoundSession sound)
	{
		log.Debug("Begin");
		(Dl5?, int, int, DateTime[]) result = (null, 0, 0, maxTimeStamps);

		// Only the first non-empty list is parsed. A session holding both timeSingleMeasures and
		// sampleOctaveMeasures yields only the time single ones. A null list fails the check,
		// because a lifted comparison with null is false.
		if (sound.timeSingleMeasures?.Count > 0)
		{
			result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.timeSingleMeasures);
		}
		else if (sound.sampleSingleMeasures?.Count > 0)
		{
			result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.sampleSingleMeasures);
		}
		else if (sound.timeOctaveMeasures?.Count > 0)
		{
			result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.timeOctaveMeasures);
		}
		else if (sound.sampleOctaveMeasures?.Count > 0)
		{
			result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.sampleOctaveMeasures);
		}
		else if (sound.sampleThirdOctaveMeasures?.Count > 0)
		{
			result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.sampleThirdOctaveMeasures);
		}
		else if (sound.timeThirdOctaveMeasures?.Count > 0)
		{
			result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.timeThirdOctaveMeasures);
		}
		else if (sound.soundTimeSeries?.Count > 0)
		{
			result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.soundTimeSeries);
		}
		else if (sound.eventSingleMeasures?.Count > 0)
		{
			result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.eventSingleMeasures);
		}
		else if (sound.eventThirdOctaveMeasures?.Count > 0)
		{
			result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.eventThirdOctaveMeasures);
		}
		else if (sound.eventStatisticsMeasures?.Count > 0)
		{
			result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.eventStatisticsMeasures);
		}
		else if (sound.timeFFTMeasures?.Count > 0)
		{
			result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.timeFFTMeasures);
		}
		else if (sound.timeStatisticsMeasures?.Count > 0)
        {
            result = ParseMeasures(maxTimeStamps, category, sessionId, selectedSession, period, sound.timeStatisticsMeasures);
        }

		// Config and attachments are filled in only when the parser produced a record.
		if (result.Item1 != null)
		{
			if (result.Item1.config == null)
			{
				try
				{
					// The session config is turned to text and parsed as JSON. A parse failure is
					// logged and leaves config null.
					string? config = Convert.ToString(sound.config) as string;
					if (config != null)
					{
						result.Item1.config = JsonConvert.DeserializeObject<Config>(config);
					}
				}
				catch (Exception ex)
				{
					log.Error(ex);
				}
			}

			try
			{
				// If this throws partway, attachments already added stay on the record.
				AddAttachments(sound.attachments, result.Item1);
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}

		log.Debug("End");

		return result;
	}

	/// <summary>
	/// Adds each incoming attachment whose name is not already on the record, comparing names by
	/// exact string equality. Repeated calls therefore add nothing twice.
	/// </summary>
	private void AddAttachments(List<Model.GraphQLCodeGen.Types.SoundSessionAttachment> attachments, Dl5 dl5)
	{
		foreach (Model.GraphQLCodeGen.Types.SoundSessionAttachment a in attachments)
		{
			// The record's list grows inside the loop, so a second incoming attachment with the
			// same name is skipped too.
			if (!dl5.Attachments.Any(a2 => a2.Name == a.name))
			{
				SoundSessionAttachmentMetadata? metadata = null;
				// Metadata is optional. A bad metadata JSON throws out of the whole loop, and
				// ParseSession's handler logs it.
				string? metadataJson = Convert.ToString(a.metadata) as string;
				if (metadataJson != null)
				{
					metadata = JsonConvert.DeserializeObject<SoundSessionAttachmentMetadata>(metadataJson);
				}

				SoundSessionAttachment soundSessionAttachment = new SoundSessionAttachment
				{
					FileName = a.filename,
					Metadata = metadata,
					Name = a.name,
					Type = a.type,
					Url = a.url
				};

				dl5.Attachments.Add(soundSessionAttachment);
			}
		}
	}

	/// <summary>
	/// Async counterpart that awaits ParseMeasures2. Sessions holding only series, event, FFT or
	/// statistics lists return the default tuple.
	/// </summary>
	private async Task<(Dl5?, int, int, DateTime[])> ParseSession2(SoundMeasure category, string sessionId,
		SoundSession selectedSession, DateTime[] maxTimeStamps, int period, SoundSession sound)
	{
		log.Debug("Begin");
		(Dl5?, int, int, DateTime[]) result = (null, 0, 0, maxTimeStamps);

		if (sound.timeSingleMeasures?.Count > 0)
		{
			result = await ParseMeasures2(maxTimeStamps, category, sessionId, selectedSession, period,
				sound.timeSingleMeasures);
		}
		else if (sound.sampleSingleMeasures?.Count > 0)
		{
			result = await ParseMeasures2(maxTimeStamps, category, sessionId, selectedSession, period,
				sound.sampleSingleMeasures);
		}
		else if (sound.timeOctaveMeasures?.Count > 0)
		{
			result = await ParseMeasures2(maxTimeStamps, category, sessionId, selectedSession, period,
				sound.timeOctaveMeasures);
		}
		else if (sound.sampleOctaveMeasures?.Count > 0)
		{
			result = await ParseMeasures2(maxTimeStamps, category, sessionId, selectedSession, period,
				sound.sampleOctaveMeasures);
		}
		else if (sound.sampleThirdOctaveMeasures?.Count > 0)
		{
			result = await ParseMeasures2(maxTimeStamps, category, sessionId, selectedSession, period,
				sound.sampleThirdOctaveMeasures);
		}
		else if (sound.timeThirdOctaveMeasures?.Count > 0)
		{
			result = await ParseMeasures2(maxTimeStamps, category, sessionId, selectedSession, period,
				sound.timeThirdOctaveMeasures);
		}

		// The same config fallback as in ParseSession, but attachments are not merged here.
		if (result.Item1 != null && result.Item1.config == null)
		{
			try
			{
				string? config = Convert.ToString(sound.config) as string;
				if (config != null)
				{
					result.Item1.config = JsonConvert.DeserializeObject<Config>(config);
				}
			}
			catch (Exception ex)
			{
				log.Error(ex);
			}
		}

		log.Debug("End");
		return result;
	}
}
