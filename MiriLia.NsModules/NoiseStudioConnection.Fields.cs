/*
 * Members the connection's files read and none declares: the shared System.Text.Json options and
 * the base schema's required names, each built once by the method that makes it, and the
 * InitializeDl5 overload ParseMisura2 awaits, which takes the connection's own measure type and
 * source position.
 */
using System.Text.Json;
using MiriLia.NsModules.Model.GraphQLCodeGen.Types;

namespace MiriLia.NsModules;

public partial class NoiseStudioConnection
{
    private static readonly JsonSerializerOptions SoundSessionJsonOptions = CreateSoundSessionJsonOptions();

    private static readonly HashSet<string> RequiredSoundSessionProperties = LoadRequiredSoundSessionProperties();

    private Task<InitDl5Response> InitializeDl5(string json, string jsonConfig, SoundMeasure measure, string sessionId, SoundSession selectedSession, long maxMeasureTimeStamp)
    {
        return Task.FromResult(InitializeDl5(json, jsonConfig, measure, sessionId, selectedSession, maxMeasureTimeStamp, MeasureType, SourcePosition));
    }
}
