using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RevitAddin.Core;

/// The plain form of a stored element-declared value as the host enumerates
/// it (ADR-0071): one canonical pairing of the container-declared type name
/// (schema dotted, uppercase — IGUID, IDENTIFIER, DOUBLE, LABEL) with its
/// payload, composed host-side as bytes. Every stored container is reported
/// whole; none is cut down to a count, so no member reason exists.
public static class OpaqueStorageValue
{
    /// The marker for a value that exists but whose payload could not be
    /// read: distinct from an empty container and from a null sub-entity,
    /// so the record names the unreadable member instead of going mute.
    public static readonly object Unreadable = new UnreadableMarker();

    /// <summary>
    /// Yields {"type":declaredType,"value":...}. A value with no plain form throws
    /// ArgumentException.
    /// </summary>
    public static string Encode(string declaredType, object? value)
    {
        ArgumentNullException.ThrowIfNull(declaredType);
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("type", declaredType);
            writer.WritePropertyName("value");
            Write(writer, value);
            writer.WriteEndObject();
        }
        // The writer's using block must close first, because disposing flushes its output into the
        // buffer.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// The one composition the schema defines: the dotted, uppercase type
    /// name pairing with the plain payload the container reports.
    public static string DeclaredType(string container, string keyType, string valueType) => container switch
    {
        "Array" => "Array<" + valueType + ">",
        "Map" => $"Map<{keyType},{valueType}>",
        _ => valueType
    };

    private static void Write(Utf8JsonWriter writer, object? value)
    {
        // Case order matters. String precedes the enumerable cases since strings enumerate chars.
        // IConvertible comes last because string, bool and the floating types also implement it.
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case string text:
                writer.WriteStringValue(text);
                break;
            case bool flag:
                writer.WriteBooleanValue(flag);
                break;
            case double number:
                // Written as round-trip invariant text, so NaN and infinities survive and no
                // culture changes the decimal separator.
                writer.WriteStringValue(number.ToString("R", CultureInfo.InvariantCulture));
                break;
            case float number:
                writer.WriteStringValue(number.ToString("R", CultureInfo.InvariantCulture));
                break;
            case Guid id:
                writer.WriteStringValue(id.ToString("D"));
                break;
            case UnreadableMarker:
                writer.WriteStartObject();
                writer.WriteBoolean("unreadable", true);
                writer.WriteEndObject();
                break;
            // Only pairs typed exactly KeyValuePair<object, object> reach WriteMap; other
            // dictionaries fall through to the list case.
            case IReadOnlyDictionary<string, object> subEntity:
                WriteSubEntity(writer, subEntity);
                break;
            case IEnumerable<KeyValuePair<object, object>> map:
                WriteMap(writer, map);
                break;
            case System.Collections.IEnumerable list:
                WriteArray(writer, list);
                break;
            case IConvertible integer:
                // Every other convertible value becomes a 64-bit integer; a ulong above
                // long.MaxValue throws OverflowException.
                writer.WriteNumberValue(integer.ToInt64(CultureInfo.InvariantCulture));
                break;
            default:
                throw new ArgumentException("A stored value of type " + value.GetType().Name +
                    " has no plain form.", nameof(value));
        }
    }

    /// A Sub-Entity object: its declared field names and values, complete.
    private static void WriteSubEntity(Utf8JsonWriter writer, IReadOnlyDictionary<string, object> fields)
    {
        writer.WriteStartObject();
        // Ordinal ordering keeps sub-entity output independent of dictionary order.
        foreach (var field in fields.OrderBy(field => field.Key, StringComparer.Ordinal))
        {
            writer.WritePropertyName(field.Key);
            Write(writer, field.Value);
        }
        writer.WriteEndObject();
    }

    /// Key rows are canonical: pairs sort by the key's canonical encoded
    /// form so the host's enumeration order never enters the compared
    /// payload (test contract — stored order must not matter).
    private static void WriteMap(Utf8JsonWriter writer, IEnumerable<KeyValuePair<object, object>> pairs)
    {
        writer.WriteStartArray();
        // Each key is encoded as a full {"type":"key","value":...} object and written raw, so each
        // row is [key object, value]. Keys with equal encodings keep enumeration order.
        foreach (var pair in pairs
            .Select(pair => (key: Encode("key", pair.Key), pair.Value))
            .OrderBy(pair => pair.key, StringComparer.Ordinal))
        {
            writer.WriteStartArray();
            writer.WriteRawValue(pair.key);
            Write(writer, pair.Value);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
    }

    private static void WriteArray(Utf8JsonWriter writer, System.Collections.IEnumerable items)
    {
        writer.WriteStartArray();
        // Arrays keep enumeration order; only maps and sub-entities are sorted.
        foreach (var item in items)
            Write(writer, item);
        writer.WriteEndArray();
    }

    private sealed class UnreadableMarker
    {
        public override string ToString() => "unreadable";
    }
}
