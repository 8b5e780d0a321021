/*
 * Holds audio attachment metadata. The dynamic constructor copies each field by key from a
 * JSON-like object, and the parameterless constructor keeps the defaults of empty arrays and
 * strings. Neither constructor sets numberOfSamples.
 */
namespace MiriLia.NsModules
{
    public class Dl5SoundTimeSerieAttachmentMetadata
    {
        public string[] TagTypes { get; set; } = new string[0];
        public string[] TrackInfo { get; set; } = new string[0];
        public string Container { get; set; } = string.Empty;
        public string Codec { get; set; } = string.Empty;

        public Dl5SoundTimeSerieAttachmentMetadata() { }
        public Dl5SoundTimeSerieAttachmentMetadata(dynamic metadata)
        {
            // The as-cast gives null when the key holds no JArray, so the ?? falls back to an
            // empty array rather than leaving null.
            TagTypes = (metadata["tagTypes"] as Newtonsoft.Json.Linq.JArray)?.ToObject<string[]>() ?? new string[0];
            TrackInfo = (metadata["trackInfo"] as Newtonsoft.Json.Linq.JArray)?.ToObject<string[]>() ?? new string[0];
            // These scalar fields have no fallback, so their values come straight from the dynamic
            // indexer's result and its implicit conversion.
            Container = metadata["container"];
            Codec = metadata["codec"];
            bitsPerSample = metadata["bitsPerSample"];
            sampleRate = metadata["sampleRate"];
            numberOfChannels = metadata["numberOfChannels"];
            bitrate = metadata["bitrate"];
            lossless = metadata["lossless"];
            duration = metadata["duration"];
        }

        public int bitsPerSample { get; set; }
        public int sampleRate { get; set; }
        public int numberOfChannels { get; set; }
        public int bitrate { get; set; }
        public bool lossless { get; set; }
        public int numberOfSamples { get; set; }
        public double duration { get; set; }
    }
}
