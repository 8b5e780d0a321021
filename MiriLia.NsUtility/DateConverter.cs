/*
 * Newtonsoft.Json converter for DateTime and DateTime? that reads millisecond numbers, numeric or
 * ISO strings and native date tokens, and writes every value back as a millisecond number.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace MiriLia.NsUtility
{
    /// <summary>
    /// JSON dates as unix milliseconds (UTC); an ISO date string is read as well. A missing or
    /// null value leaves the default date.
    /// </summary>
    public class DateConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(DateTime) || objectType == typeof(DateTime?);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Integer:
                // Convert.ToInt64 rounds a float to the nearest whole millisecond, with ties going
                // to the even value, so 2.5 gives 2.
                case JsonToken.Float:
                    return DateTimeExtension.UnixTimeStampToDateTime(Convert.ToInt64(reader.Value));
                case JsonToken.Date:
                    // ToUniversalTime treats an unspecified kind as local, so such a date token is
                    // shifted by the machine's offset.
                    return ((DateTime)reader.Value).ToUniversalTime();
                case JsonToken.String:
                    string text = (string)reader.Value;
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ms))
                        return DateTimeExtension.UnixTimeStampToDateTime(ms);
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                default:
                    return objectType == typeof(DateTime) ? default(DateTime) : null;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            DateTime date = (DateTime)value;
            // An unspecified kind is taken as UTC here, unlike the date-token read above, which
            // treats it as local.
            writer.WriteValue(DateTimeExtension.DateTimeToUnixTimeStamp(date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date, ""));
        }
    }
}
