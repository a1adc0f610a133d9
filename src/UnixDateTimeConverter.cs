/*
 * Writes DateTime values to JSON as integer milliseconds since the Unix epoch and reads them back,
 * using UnixDateTimeHelper for each conversion. Any other value or token type throws.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FENRAVO.TranslationAPI.Multipart
{
    /// <summary>
    /// Converts to and from UNIX DateTime (milliseconds)
    /// </summary>
    public class UnixDateTimeConverter : DateTimeConverterBase
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            long dt;

            if (value is DateTime)
            {
                // DateTime.MinValue is written as 0, and a date before the epoch makes ToUnixTime
                // throw.
                dt = UnixDateTimeHelper.ToUnixTime((DateTime)value);
            }
            else
            {
                throw new Exception("Expected date object value.");
            }

            writer.WriteValue(dt);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType != JsonToken.Integer)
            {
                throw new Exception("Wrong Token Type");
            }

            // FromUnixTime returns local time, or DateTime.MinValue if adding the milliseconds
            // overflows.
            var value = (long)reader.Value;
            return value.FromUnixTime();
        }
    }
}
