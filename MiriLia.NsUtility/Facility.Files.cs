// Facility helpers for stored files and attachments: names, mime types, streams, downloads and WAV joining.
namespace MiriLia.NsUtility
{
    public static partial class Facility
    {
        private static readonly Dictionary<string, string> MimeByExtension = new(StringComparer.OrdinalIgnoreCase)
        {
            ["wav"] = "audio/wav", ["mp3"] = "audio/mpeg", ["png"] = "image/png", ["jpg"] = "image/jpeg",
            ["bmp"] = "image/bmp", ["pdf"] = "application/pdf", ["txt"] = "text/plain", ["json"] = "application/json",
        };

        /// <summary>Extension, without the dot, of a mime type; "bin" for an unknown one.</summary>
        public static string GetExtensionByMime(string mime) =>
            MimeByExtension.FirstOrDefault(kv => string.Equals(kv.Value, mime, StringComparison.OrdinalIgnoreCase)).Key ?? "bin";

        /// <summary>Mime type of an extension, with or without the dot.</summary>
        public static string GetMimeByExtension(string extension) =>
            MimeByExtension.TryGetValue(extension.TrimStart('.'), out var mime) ? mime : "application/octet-stream";

        /// <summary>A name that any file system takes, turned back by UnescapeFileName.</summary>
        public static string EscapeFileName(string name) => Uri.EscapeDataString(name);

        public static string UnescapeFileName(string name) => Uri.UnescapeDataString(name);

        /// <summary>The name with the characters Windows refuses in a path replaced by '_'.</summary>
        public static string GetWindowsCompatiblePath(string name) =>
            string.Concat(name.Select(c => "<>:\"/\\|?*".Contains(c) || c < ' ' ? '_' : c));

        /// <summary>A band label in kilo units above 1000, e.g. "2000" with "Hz" gives "2kHz".</summary>
        public static string GetKilo(string band, string unit = "")
        {
            if (double.TryParse(band, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) && value >= 1000)
                return (value / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "k" + unit;
            return band + unit;
        }

        /// <summary>Copies the whole stream into ms and rewinds ms.</summary>
        public static void GetMemoryStream(this Stream stream, MemoryStream ms)
        {
            stream.CopyTo(ms);
            ms.Position = 0;
        }

        /// <summary>
        /// The file the caller already holds, or else the one read from url; state is handed back with it.
        /// </summary>
        public static (T, object[]) GetFileFromUrl<T>(string url, object[] state, T data) where T : class
        {
            if (data != null)
                return (data, state);
            using var client = new HttpClient();
            return ((T)(object)client.GetByteArrayAsync(url).GetAwaiter().GetResult(), state);
        }

        /// <summary>
        /// Joins the PCM data of WAV files of one format, in order, into destination (which may be one
        /// of them) and returns destination.
        /// </summary>
        public static string MergeWavFiles(string[] files, string destination)
        {
            byte[] format = Array.Empty<byte>();
            using var data = new MemoryStream();
            foreach (var file in files)
            {
                byte[] bytes = File.ReadAllBytes(file);
                for (int pos = 12; pos + 8 <= bytes.Length;)
                {
                    string id = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
                    int size = Math.Min(BitConverter.ToInt32(bytes, pos + 4), bytes.Length - pos - 8);
                    if (id == "fmt " && format.Length == 0)
                        format = bytes[(pos + 8)..(pos + 8 + size)];
                    else if (id == "data")
                        data.Write(bytes, pos + 8, size);
                    pos += 8 + size + (size & 1);
                }
            }
            using var output = new BinaryWriter(File.Create(destination));
            output.Write("RIFF"u8);
            output.Write(4 + 8 + format.Length + 8 + (int)data.Length);
            output.Write("WAVEfmt "u8);
            output.Write(format.Length);
            output.Write(format);
            output.Write("data"u8);
            output.Write((int)data.Length);
            data.WriteTo(output.BaseStream);
            return destination;
        }
    }
}
