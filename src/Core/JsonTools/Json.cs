/*
 * Converts between JSON text and loose .NET values using System.Text.Json. Decoding walks a
 * JsonDocument recursively, turning objects into Hashtables, arrays into ArrayLists and every
 * number into a double. Encoding walks such values back into text, choosing the form by each
 * value's type. JsonHelper.Fill uses both ends: it encodes a decoded Hashtable so that
 * JsonSerializer can read it into a typed object.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Syranex.Core.JsonTools
{
    /// <summary>
    /// Reads JSON text into Hashtable (objects), ArrayList (arrays), string, double, bool and null,
    /// and writes such values back.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Null for null, empty or malformed text.
        /// </summary>
        public static object JsonDecode(string json)
        {
            // Null must stop here, because Parse throws ArgumentNullException for it and the catch
            // below handles only JsonException.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                // Read copies every value into Hashtables, ArrayLists and plain values before the
                // document is disposed, since JsonElements are unusable after that.
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    return Read(document.RootElement);
                }
            }
            catch (JsonException)
            {
                // Malformed text ends here as null, the same result as empty input.
                return null;
            }
        }

        private static object Read(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Hashtable table = new Hashtable();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // A repeated key keeps its last value, because the indexer overwrites the
                        // earlier one.
                        table[property.Name] = Read(property.Value);
                    }
                    return table;
                case JsonValueKind.Array:
                    ArrayList list = new ArrayList();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        list.Add(Read(item));
                    }
                    return list;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // Every number, whole or not, becomes a double: 3 reads as 3.0.
                    return element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    // JSON null lands here and becomes null.
                    return null;
            }
        }

        public static string JsonEncode(object json)
        {
            StringBuilder builder = new StringBuilder();
            Write(builder, json);
            return builder.ToString();
        }

        private static void Write(StringBuilder builder, object value)
        {
            if (value == null)
            {
                builder.Append("null");
            }
            else if (value is string text)
            {
                builder.Append(JsonSerializer.Serialize(text));
            }
            else if (value is bool flag)
            {
                builder.Append(flag ? "true" : "false");
            }
            else if (value is IDictionary dictionary)
            {
                // Checked before ICollection because a Hashtable is both; in the other order,
                // dictionaries would be written as arrays.
                builder.Append('{');
                // Empty before the first entry and a comma after that, so a comma appears only
                // between entries.
                string separator = "";
                foreach (DictionaryEntry entry in dictionary)
                {
                    builder.Append(separator);
                    // Keys are written through ToString as JSON strings, so a key 5 becomes "5".
                    Write(builder, entry.Key.ToString());
                    builder.Append(':');
                    Write(builder, entry.Value);
                    separator = ",";
                }
                builder.Append('}');
            }
            else if (value is ICollection collection)
            {
                builder.Append('[');
                string separator = "";
                foreach (object item in collection)
                {
                    builder.Append(separator);
                    Write(builder, item);
                    separator = ",";
                }
                builder.Append(']');
            }
            else if (value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint ||
                     value is long || value is ulong || value is float || value is double || value is decimal)
            {
                // Invariant culture keeps a dot as the decimal separator: 1.5 is written as 1.5
                // even where the local culture uses a comma.
                builder.Append(((System.IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
            }
            else
            {
                // Anything else, such as an enum, is written as its ToString in quotes:
                // SubjectType.Mathematics becomes "Mathematics".
                Write(builder, value.ToString());
            }
        }
    }
}
