/*
 * Describes a data source's JSON query as plain classes for Newtonsoft deserialization.
 * StringConverter lets string properties accept any JSON value. NameValue compares parameters by
 * name alone, ignoring case and value, so sets and dictionary keys keep one entry per name.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JALNOREL.Common.Json
{
    /// <summary>
    /// A data source's JSON query: its action (Select, Insert, Update, Delete), lists, columns and filters.
    /// </summary>
    public class JSonObject
    {
        public string Action { get; set; }
        public List<JsonList> Lists { get; set; }
        public List<JsonColumn> Columns { get; set; }
        public List<JsonFilter> Filters { get; set; }
    }

    public class JsonList
    {
        public string Name { get; set; }
        public string JoinType { get; set; }
    }

    public class JsonColumn
    {
        public string Name { get; set; }
        public string As { get; set; }
        public string Value { get; set; }
    }

    public class JsonFilter
    {
        public string Column { get; set; }
        public string Criteria { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Reads any JSON scalar (a number, a boolean, a string) into a string property.
    /// </summary>
    public class StringConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Applies to every string target, so a serializer that has it registered reads all
            // string properties through it.
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            if (reader.TokenType == JsonToken.StartObject || reader.TokenType == JsonToken.StartArray)
                return Newtonsoft.Json.Linq.JToken.Load(reader).ToString(Formatting.None);
            // Scalars use the invariant culture: 12.5 reads as "12.5" on any server culture, and
            // true reads as "True".
            return Convert.ToString(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue((string)value);
        }
    }

    /// <summary>
    /// A named parameter; two with the same name are one parameter.
    /// </summary>
    public class NameValue
    {
        public NameValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as NameValue;
            // Only Name takes part: ("Id","1") equals ("ID","2"), and a HashSet keeps whichever
            // was added first; two null names are equal.
            return other != null && string.Equals(other.Name, Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Lower-casing keeps the hash in line with the case-insensitive Equals for ordinary
            // names; a null name hashes like an empty one.
            return (Name ?? string.Empty).ToLowerInvariant().GetHashCode();
        }
    }
}
