/*
 * System.Text.Json converters the connection registers for a session file: times as Unix
 * milliseconds (an ISO text is read too) and numbers read into string members.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiriLia.NsUtility;

namespace MiriLia.NsModules
{
    public class UnixMillisecondsDateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A number token is read as a whole 64-bit millisecond count, and GetInt64 throws on a
            // fractional number such as 1.5.
            if (reader.TokenType == JsonTokenType.Number)
                return reader.GetInt64().UnixTimeStampToDateTime();
            // GetString throws for any token other than a string or null. A null token gives empty
            // text here, which DateTime.Parse then rejects.
            var text = reader.GetString() ?? string.Empty;
            // Text made only of digits is taken as milliseconds. Any other text is parsed as a
            // date that is assumed to be UTC and comes back with UTC kind.
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)
                ? ms.UnixTimeStampToDateTime()
                : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // The value is always written as a number, so one read from ISO text is written back
            // as milliseconds.
            writer.WriteNumberValue(value.DateTimeToUnixTimeStamp());
        }
    }

    public class NullableUnixMillisecondsDateTimeConverter : JsonConverter<DateTime?>
    {
        private static readonly UnixMillisecondsDateTimeConverter Inner = new();

        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Every token except null goes to the non-nullable converter, so both converters read
            // by the same rules.
            return reader.TokenType == JsonTokenType.Null ? null : Inner.Read(ref reader, typeof(DateTime), options);
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            if (value == null) writer.WriteNullValue();
            else Inner.Write(writer, value.Value, options);
        }
    }

    public class NumbertToStringConverter : JsonConverter<string>
    {
        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.TokenType switch
            {
                JsonTokenType.Number => Encoding.UTF8.GetString(reader.ValueSpan),
                JsonTokenType.Null => null,
                _ => reader.GetString(),
            };
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }
}
