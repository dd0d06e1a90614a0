/*
 * Defines the persisted record of a refusal and a converter that reads a held-back record whatever
 * shape it was stored in, by buffering the JSON value and handing it to PersistedHeldBack.Read.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Stored as "host" and "build"; a null build is left out of the written JSON.
/// </summary>
public sealed record RefusedRecord(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("build"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Build = null)
{
    /// <summary>
    /// Evaluated once per process, from the assembly's build provenance.
    /// </summary>
    public static string CurrentBuild { get; } =
        BuildProvenance.FromAssembly(typeof(RefusedRecord).Assembly).SourceTreeSha;
}

/// <summary>
/// Reads a persisted held-back record through
/// <see cref="PersistedHeldBack.Read"/>, whatever shape it was written in.
/// </summary>
public sealed class ReadableHeldBackConverter : JsonConverter<PersistedHeldBack>
{
    public override PersistedHeldBack? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, leaving the reader on its last token as a
        // converter's Read must; the document is disposed when Read returns.
        using var document = JsonDocument.ParseValue(ref reader);
        return PersistedHeldBack.Read(document.RootElement);
    }

    public override void Write(
        Utf8JsonWriter writer,
        PersistedHeldBack value,
        JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value);
}
