/*
 * A Json.NET converter for double properties that turns a pascal reading into decibels during
 * deserialization; writing throws.
 */
using Newtonsoft.Json;
using System;

namespace MiriLia.NsModules
{
    public class Pascal2dBConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(double);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            double retVal = 0;

            object? value = reader ?.Value;

            // Only a double token is converted. An integer token such as 3 arrives as long, so it
            // and null both yield 0.
            if ( value is double )
            {
                retVal = NsUtility.FunzioniMatematiche.PascalToDb((double)value, 1);
            }

            return retVal;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
