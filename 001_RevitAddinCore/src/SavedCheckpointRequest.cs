using System.Text;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The durable identity of a recovery request: a hash over the accepted
/// checkpoint's JSON and the canonicalised edit batch, so the same checkpoint
/// and batch always yield the same operation id.
/// </summary>
public static class SavedCheckpointRequest
{
    public static string OperationId(AcceptedCheckpoint checkpoint, HumanEditBatchEvent batch)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        ArgumentNullException.ThrowIfNull(batch);
        // Canonicalising the batch keeps the serialiser's property order out of the id; the
        // newline separates the two parts.
        var material = checkpoint.ToJson() + "\n" + CanonicalJson(JsonSerializer.Serialize(batch));
        var hash = AcceptedCheckpoint.SourceHash(material);
        // Skips the first seven characters, the length of "sha256:".
        return "recovery-" + hash["sha256:".Length..];
    }

    /// <summary>
    /// Object keys are sorted at every depth while array and value types remain
    /// untouched, giving one stable text form to hash.
    /// </summary>
    public static string CanonicalJson(string json)
    {
        using var document = JsonDocument.Parse(json);
        using var stream = new MemoryStream();
        // Its own block disposes the writer, flushing it, before ToArray reads the stream.
        using (var writer = new Utf8JsonWriter(stream))
            Write(writer, document.RootElement);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void Write(Utf8JsonWriter writer, JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            // Ordinal sorting gives the same order under every culture.
            foreach (var property in element.EnumerateObject().OrderBy(
                property => property.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                Write(writer, property.Value);
            }
            writer.WriteEndObject();
            return;
        }
        if (element.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            foreach (var item in element.EnumerateArray())
                Write(writer, item);
            writer.WriteEndArray();
            return;
        }
        // Strings and numbers are copied as written.
        element.WriteTo(writer);
    }
}
