/*
 * Models the project binding stamp saved with a model and converts it to and from JSON. Writing
 * goes through JsonSerializer, with the State enum hidden and a private string property written as
 * "state" instead. Reading walks a JsonDocument by hand rather than deserializing, so older or
 * partial stamps get defaults. Malformed content surfaces as FormatException, while blank input
 * throws ArgumentException. Unbind returns a copy marked unbound, timestamped and raised to the
 * current schema version.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>The disposition of a stamp's claim on its project.</summary>
public enum ProjectBindingState
{
    Bound,
    Unbound,
}

/// <summary>
/// The part that travels with the model: which project this Revit project is bound to, and where
/// the service that owns that project lives.
/// </summary>
public sealed record ProjectBindingData
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>The persisted values of <see cref="State"/>.</summary>
    private const string BoundWire = "bound";
    private const string UnboundWire = "unbound";

    /// <summary>
    /// A freshly built stamp serializes as the current version; FromJson's initializer then
    /// overwrites this with the version it read.
    /// </summary>
    public ProjectBindingData() => SchemaVersion = CurrentSchemaVersion;

    /// <summary>
    /// Never makes null members be written; UnboundAt overrides this with WhenWritingNull so a
    /// bound stamp omits unbound_at.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; init; }

    /// <summary>
    /// Bound is the enum's zero value, so a stamp built without setting State is bound.
    /// </summary>
    [JsonIgnore]
    public ProjectBindingState State { get; init; }

    /// <summary>The member's persisted string value, <see langword="private"/> to this type.</summary>
    [JsonInclude]
    [JsonPropertyName("state")]
    private string StateWire => State == ProjectBindingState.Bound ? BoundWire : UnboundWire;

    [JsonPropertyName("unbound_at")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? UnboundAt { get; init; }

    [JsonPropertyName("owner_type")]
    public required string OwnerType { get; init; }

    [JsonPropertyName("owner_id")]
    public required string OwnerId { get; init; }

    [JsonPropertyName("project_id")]
    public required string ProjectId { get; init; }

    [JsonPropertyName("service_base_url")]
    public required string ServiceBaseUrl { get; init; }

    /// <summary>The project this model is bound to, or null when unbound.</summary>
    [JsonIgnore]
    public string? BoundProjectId => State == ProjectBindingState.Bound ? ProjectId : null;

    /// <summary>
    /// The with-expression keeps owner, project and service values; raising SchemaVersion means a
    /// version-1 stamp is written back as version 2 once unbound.
    /// </summary>
    public ProjectBindingData Unbind(DateTimeOffset now) => this with
    {
        State = ProjectBindingState.Unbound,
        UnboundAt = now,
        SchemaVersion = CurrentSchemaVersion,
    };

    public string ToJson() => JsonSerializer.Serialize(this, SerializerOptions);

    /// <summary>
    /// Reads a saved stamp. A missing schema version reads as 1, a missing state as bound, and
    /// unbound_at is optional; every other member stays required.
    /// </summary>
    public static ProjectBindingData FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException("Binding JSON is empty.", nameof(json));
        }

        using var document = Parse(json);

        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException($"Binding JSON is a {root.ValueKind}, not an object.");
        }

        // A stamp without schema_version is treated as version 1. A present value must be an
        // integer from 0 to 2: for example 3, 1.5 or the string "2" all throw.
        var schemaVersion = 1;
        if (root.TryGetProperty("schema_version", out var version))
        {
            if (version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out schemaVersion)
                || schemaVersion is < 0 or > CurrentSchemaVersion)
            {
                throw new FormatException("The saved project binding uses a schema version this add-in cannot read.");
            }
        }

        // The version read is kept, not replaced by the current one, so reading and rewriting a
        // version-1 stamp writes version 1.
        return new ProjectBindingData
        {
            SchemaVersion = schemaVersion,
            State = ReadState(root),
            UnboundAt = ReadUnboundAt(root),
            OwnerType = RequireString(root, "owner_type"),
            OwnerId = RequireString(root, "owner_id"),
            ProjectId = RequireString(root, "project_id"),
            ServiceBaseUrl = RequireString(root, "service_base_url"),
        };
    }

    private static JsonDocument Parse(string json)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException exception)
        {
            throw new FormatException("Binding JSON is not well-formed JSON.", exception);
        }
    }

    /// <summary>
    /// A missing state reads as bound. A present but non-string value (null, a number) maps to null
    /// and hits the throwing arm, and matching is case-sensitive, so "Bound" also throws.
    /// </summary>
    private static ProjectBindingState ReadState(JsonElement root) => !root.TryGetProperty("state", out var state)
        ? ProjectBindingState.Bound
        : (state.ValueKind == JsonValueKind.String ? state.GetString() : null) switch
        {
            BoundWire => ProjectBindingState.Bound,
            UnboundWire => ProjectBindingState.Unbound,
            _ => throw new FormatException($"Binding JSON field 'state' is not '{BoundWire}' or '{UnboundWire}'."),
        };

    private static DateTimeOffset? ReadUnboundAt(JsonElement root)
    {
        // An explicit JSON null is treated the same as an absent member.
        if (!root.TryGetProperty("unbound_at", out var value)
            || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // A number or a non-date string here is rejected rather than ignored.
        if (value.ValueKind != JsonValueKind.String || !value.TryGetDateTimeOffset(out var at))
        {
            throw new FormatException("Binding JSON field 'unbound_at' is not an ISO 8601 timestamp.");
        }

        return at;
    }

    private static string RequireString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new FormatException($"Binding JSON is missing required string field '{name}'.");
        }

        var text = value.GetString();
        // An empty string is rejected like a missing member, though a whitespace-only string such
        // as " " passes.
        return string.IsNullOrEmpty(text)
            ? throw new FormatException($"Binding JSON field '{name}' is empty.")
            : text;
    }
}
