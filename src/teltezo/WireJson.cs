/*
 * Turns plain .NET values (null, strings, bools, ints, longs, doubles, string-keyed dictionaries,
 * other enumerables and a bare object as {}) into compact UTF-8 JSON by walking them recursively.
 * Anything else throws InvalidOperationException.
 */
using System.Text;
using System.Text.Json;

static class WireJson
{
    /// <summary>
    /// Keys compare ordinally, and ToDictionary throws when the same field name appears twice.
    /// </summary>
    internal static Dictionary<string, object?> Obj(params (string Field, object? Value)[] fields) =>
        fields.ToDictionary(field => field.Field, field => field.Value, StringComparer.Ordinal);

    internal static byte[] Bytes(object? value)
    {
        using var stream = new MemoryStream();
        // The inner using disposes the writer, flushing its buffered bytes into the stream before
        // ToArray reads it.
        using (var writer = new Utf8JsonWriter(stream))
            Write(writer, value);
        return stream.ToArray();
    }

    internal static string Text(object? value) => Encoding.UTF8.GetString(Bytes(value));

    static void Write(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null: writer.WriteNullValue(); break;
            // Strings are matched before IEnumerable so they are written as JSON strings, not
            // character arrays.
            case string s: writer.WriteStringValue(s); break;
            case bool b: writer.WriteBooleanValue(b); break;
            case int n: writer.WriteNumberValue(n); break;
            case long n: writer.WriteNumberValue(n); break;
            case double n: writer.WriteNumberValue(n); break;
            // Dictionaries must be matched before IEnumerable, or they would be written as arrays
            // of key-value pairs.
            case IReadOnlyDictionary<string, object?> dict:
                writer.WriteStartObject();
                foreach (var pair in dict) { writer.WritePropertyName(pair.Key); Write(writer, pair.Value); }
                writer.WriteEndObject(); break;
            case System.Collections.IEnumerable items:
                writer.WriteStartArray();
                foreach (var item in items) Write(writer, item);
                writer.WriteEndArray(); break;
            // A bare object, such as the debug adapter's new() bodies, is an empty JSON object.
            case object empty when empty.GetType() == typeof(object): writer.WriteStartObject(); writer.WriteEndObject(); break;
            default: throw new InvalidOperationException("A CLI protocol value is not plain JSON data.");
        }
    }
}
