/*
 * Describes a file attached to a sound session: its names, type, URL and raw bytes. It can also
 * carry optional metadata about the recording application, the tag and source positions, and the
 * instrument, preamplifier and microphone used. String members default to empty rather than null.
 */
using System;
using MiriLia.NsUtility;
using Newtonsoft.Json;
using Raven.Client.Documents.Indexes;
using System.Reflection.PortableExecutable;

namespace MiriLia.NsModules
{
    public class SoundSessionAttachment
    {
        public SoundSessionAttachmentMetadata? Metadata { get; set; }
        public string Name { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// The raw content is left out of JSON and starts as an empty array, so it has to be loaded
        /// separately.
        /// </summary>
        [JsonIgnore]
        public byte[] Attachment { get; set; } = new byte[0];
    }

    public class SoundSessionAttachmentMetadata
    {
        public string Application { get; set; } = string.Empty;
        public string Tag { get; set; } = string.Empty;
        public string TagPosition { get; set; } = string.Empty;
        public string SourcePosition { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string InstrumentModel { get; set; } = string.Empty;
        public string InstrumentSerialNumber { get; set; } = string.Empty;
        public string PreamplifierModel { get; set; } = string.Empty;
        public string PreamplifierSerialNumber { get; set; } = string.Empty;
        public string MicrophoneModel { get; set; } = string.Empty;
        public string MicrophoneSerialNumber { get; set; } = string.Empty;

        /// <summary>
        /// Serialized through DateConverter; the time zone is kept separately as text in Timezone.
        /// </summary>
        [JsonConverter(typeof(DateConverter))]
        public DateTime Created { get; set; }
        public string Timezone { get; set; } = string.Empty;
        public int Measure { get; set; }
    }
}
