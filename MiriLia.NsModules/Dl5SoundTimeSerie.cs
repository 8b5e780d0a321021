/*
 * Describes audio recording series: a named series holds time ranges, each with attachments that
 * carry a name, metadata, a URL and raw bytes. A separate local form keeps one range as numeric
 * from and to timestamps with metadata under an id.
 */
using Newtonsoft.Json;

namespace MiriLia.NsModules
{
    public class Dl5SoundTimeSerie
	{
		public string? id { get; set; }
		public string? name { get; set; }
		public List<Dl5SoundTimeSerieValue> values { get; set; } = [];
	}
	public class Dl5SoundTimeSerieValue
	{
		public DateTime From { get; set; }
		public DateTime To { get; set; }
		public List<Dl5SoundTimeSerieValueAttachment> attachments { get; set; } = [];
	}
	public class Dl5SoundTimeSerieValueAttachment
	{
		public string name { get; set; } = string.Empty;
		public Dl5SoundTimeSerieAttachmentMetadata metadata { get; set; } = new();
		public string url { get; set; } = string.Empty;
		/// <summary>
		/// Newtonsoft.Json leaves the raw bytes out, so a serialized attachment carries only name,
		/// metadata and url.
		/// </summary>
		[JsonIgnore]
		public byte[] attachment { get; set; } = [];
	}
	public class Dl5SoundTimeSerieValueAttachmentLocalData
	{
		public long fromTimestamp { get; set; }
		public long toTimestamp { get; set; }
		public Dl5SoundTimeSerieAttachmentMetadata metadata { get; set; } = new();
	}
	public class Dl5SoundTimeSerieValueAttachmentLocal
	{
		public string id { get; set; } = string.Empty;
		public Dl5SoundTimeSerieValueAttachmentLocalData data { get; set; } = new();
	}
}
