/*
 * Newtonsoft.Json converter for List<Dl5SoundTimeSerieValueAttachment> that reads a token whose
 * value is itself JSON text for a single attachment. It returns that attachment wrapped in a list.
 * Writing is not supported.
 */
using Newtonsoft.Json;

namespace MiriLia.NsModules.Db;

/// <summary>
/// Classe per convertire i valori delle sorgenti dl5
/// </summary>
public class Dl5SoundTimeSerieValueAttachmentConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(List<Dl5SoundTimeSerieValueAttachment>);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        List<Dl5SoundTimeSerieValueAttachment> result = new List<Dl5SoundTimeSerieValueAttachment>();

        // Value is null for object, array and null tokens, so those give an empty list.
        if (reader?.Value != null)
        {
            // The token's text is parsed as a separate JSON document, and a null result leaves the
            // list empty.
            Dl5SoundTimeSerieValueAttachment? values = JsonConvert.DeserializeObject<Dl5SoundTimeSerieValueAttachment>(reader?.Value?.ToString());
            if(values != null)
                result.Add(values);
        }

        return result;
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // Serializing such a list with this converter registered throws instead of writing.
        throw new NotSupportedException();
    }
}
