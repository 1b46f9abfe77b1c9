using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using ValbeRia.Data;

namespace ValbeRia.Fhir.Entities.Base
{
    /// <summary>
    /// The JSON settings of the FHIR entities: camelCase names, no nulls, enums as camelCase
    /// codes, partial dates as FHIR dates (yyyy, yyyy-MM, yyyy-MM-dd).
    /// </summary>
    public static class FhirJson
    {
        /// <summary>
        /// Null properties are left out when writing. Date-like strings are read as DateTimeOffset,
        /// which PartialDateConverter turns back into text.
        /// </summary>
        public static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new FhirContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.DateTimeOffset,
            Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()), new PartialDateConverter() }
        });

        /// <summary>
        /// camelCase names; the database id of ValbeRia.Entities.Entity is no FHIR field.
        /// </summary>
        private sealed class FhirContractResolver : CamelCasePropertyNamesContractResolver
        {
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                // Every property declared on Entity, such as the database id, is left out of the
                // JSON.
                if (member.DeclaringType == typeof(ValbeRia.Entities.Entity))
                {
                    property.Ignored = true;
                }
                return property;
            }
        }

        /// <summary>
        /// Writes a single value as a one-element array (FHIR name, address) and reads the first element back.
        /// </summary>
        public sealed class FirstOfArrayConverter : JsonConverter
        {
            /// <summary>
            /// Claims every type, so it is meant for single properties; as a global converter it
            /// would take over everything.
            /// </summary>
            public override bool CanConvert(Type objectType) => true;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                JToken token = JToken.Load(reader);
                // A bare value is read as is; an empty array gives null.
                token = token is JArray array ? array.FirstOrDefault() : token;
                return token == null || token.Type == JTokenType.Null ? null : token.ToObject(objectType, serializer);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartArray();
                serializer.Serialize(writer, value);
                writer.WriteEndArray();
            }
        }

        private sealed class PartialDateConverter : JsonConverter<PartialDate>
        {
            public override PartialDate ReadJson(JsonReader reader, Type objectType, PartialDate existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }
                // A value already parsed as a date is reduced to yyyy-MM-dd, dropping any time.
                // Other values arrive as text.
                string text = reader.Value is DateTimeOffset date ? date.ToString("yyyy-MM-dd") : reader.Value?.ToString();
                // Text that is no valid partial date throws instead of yielding null.
                return PartialDate.Parse(text) ?? throw new JsonSerializationException($"Ungültiges FHIR-Datum: '{text}'");
            }

            public override void WriteJson(JsonWriter writer, PartialDate value, JsonSerializer serializer)
            {
                writer.WriteValue(value?.AsString(PartialDateFormat.YearMonthDay));
            }
        }
    }
}
