using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Envelope for the post-walker SWEEP that runs after the per-book
/// `revit.load.batch` reports land. Mirrors
/// <c>crates/lanlafen-ai/src/events.rs::model::ElementsHealedEvent</c>; the wire is
/// <c>{ type, source_project_id?, base_hash?, actor?, reason?, payload }</c>.
/// The .NET mapper preserves unknown top-level fields via the
/// <see cref="ExtensionData"/> bag.
/// </summary>
public sealed record ElementsHealedEvent : IEvent
{
    /// <summary>
    /// Needed because declaring the copy constructor removes the implicit parameterless one that
    /// the deserializer and object initializers rely on.
    /// </summary>
    public ElementsHealedEvent() { }

    /// <summary>
    /// Hand-written copy constructor used by with-expressions. Any new property must be copied here
    /// or copies silently lose it. ExtensionData is copied by reference, so a copy shares the
    /// original's dictionary.
    /// </summary>
    [SetsRequiredMembers]
    private ElementsHealedEvent(ElementsHealedEvent original)
    {
        Actor = original.Actor;
        BaseHash = original.BaseHash;
        Payload = original.Payload;
        Reason = original.Reason;
        SourceProjectId = original.SourceProjectId;
        Type = original.Type;
        ExtensionData = original.ExtensionData;
    }

    [JsonPropertyName("actor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Actor { get; init; }

    [JsonPropertyName("base_hash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseHash { get; init; }

    /// <summary>
    /// Required: deserialization fails when "payload" is missing.
    /// </summary>
    [JsonPropertyName("payload")]
    public required ElementsHealedPayload Payload { get; init; }

    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonPropertyName("source_project_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceProjectId { get; init; }

    /// <summary>Defaults to "elements_healed".</summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "elements_healed";

    /// <summary>
    /// Collects top-level fields this type does not declare and writes them back on serialization,
    /// so they survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}

/// <summary>
/// Payload of an <see cref="ElementsHealedEvent"/>. Mirrors
/// <c>events.rs::payload::ElementsHealedPayload</c>.
/// </summary>
public sealed record ElementsHealedPayload
{
    public ElementsHealedPayload() { }

    /// <summary>
    /// Same rule as the event's copy constructor: copy every property here, and ExtensionData stays
    /// shared.
    /// </summary>
    [SetsRequiredMembers]
    private ElementsHealedPayload(ElementsHealedPayload original)
    {
        Elements = original.Elements;
        ExtensionData = original.ExtensionData;
    }

    [JsonPropertyName("elements")]
    public required IReadOnlyList<HealedElementItem> Elements { get; init; }

    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
