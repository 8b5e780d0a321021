/*
 * A Json.NET converter for Dictionary<string, double> that loads a JSON object into a dictionary
 * and converts every value in place from pascal to decibels.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace MiriLia.NsModules
{
    public class Pascal2dBDictionaryConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Dictionary<string, double>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Any token other than StartObject is passed through as its raw reader value, for
            // example null. The as-cast below then gives null and nothing is converted.
            object? value = reader?.TokenType == JsonToken.StartObject
                ? JObject.Load(reader).ToObject<Dictionary<string, double>>()
                : reader?.Value;
            Dictionary<string, double>? dictionary = value as Dictionary<string, double>;

            if ( dictionary != null )
            {
                foreach (var key in dictionary.Keys)
                    dictionary[key] = NsUtility.FunzioniMatematiche.PascalToDb(dictionary[key], 1);
            }

            // The returned value is the same dictionary instance whose entries were just
            // overwritten.
            return value;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
