using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>The quiescent mutation-queue report a host pushes at a safe point. It declares the
/// host's truthful state so the MCP edits surface can name what blocked and gate round-trip
/// verification on quiescence by construction. Not the mutating-command acknowledgement
/// (`command_accepted`) and not the verification round-trip (`edit_result`).</summary>
/// <param name="BaseHash">The base hash the progress observation was produced against.</param>
/// <param name="Applied">Count of requested operations realized so far.</param>
/// <param name="Blocked">Count of operations resolved as out of scope or skipped.</param>
/// <param name="Pending">Count of requested operations not yet realized.</param>
/// <param name="Quiescent">Whether the host's mutation queue is empty.</param>
/// <param name="Failure">The queue-refusal reason, absent when no refusal stopped the run.</param>
/// <param name="AgeS">How stale this observation is; 0.0 from a cooperating host.</param>
/// <param name="Held">Elements held out of a scoped Apply, the work the host could not
/// realize.</param>
public sealed record HostApplyProgress
{
    /// <summary>
    /// Required, so deserializing a report without age_s throws instead of quietly reading as a
    /// fresh 0.0.
    /// </summary>
    [JsonPropertyName("age_s")]
    public required double AgeS { get; init; }

    /// <summary>
    /// The counts are 64-bit, and nothing in this record relates applied, blocked and pending to
    /// one another.
    /// </summary>
    [JsonPropertyName("applied")]
    public required long Applied { get; init; }

    [JsonPropertyName("base_hash")]
    public required string BaseHash { get; init; }

    [JsonPropertyName("blocked")]
    public required long Blocked { get; init; }

    /// <summary>
    /// A null failure is left out of the JSON, so readers must treat a missing key as no refusal.
    /// </summary>
    [JsonPropertyName("failure"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostApplyFailure? Failure { get; init; }

    /// <summary>
    /// Null is omitted but an empty list is written as [], so the two stay distinguishable on the
    /// wire.
    /// </summary>
    [JsonPropertyName("held"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<HostHeldElement>? Held { get; init; }

    [JsonPropertyName("pending")]
    public required long Pending { get; init; }

    [JsonPropertyName("quiescent")]
    public required bool Quiescent { get; init; }

    /// <summary>Host-owned review-visibility outcome from a live edited document. Additive; absent
    /// when no live document was readable at the final producer point.</summary>
    [JsonPropertyName("review_warnings"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RevitWarningsPayload? ReviewWarnings { get; init; }
}

/// <summary>The <c>host_apply_progress</c> event that carries a <see cref="HostApplyProgressPayload"/>
/// report on the observation channel. Not the `command_accepted` acknowledgement.</summary>
/// <param name="Payload">The reported mutation-queue state.</param>
/// <param name="Actor">The originating actor, when correlated to a command.</param>
/// <param name="BaseHash">The base hash the event refers to, when known.</param>
/// <param name="Reason">A server-written reason, when relayed by the server.</param>
/// <param name="SourceProjectId">The host's project id, when known.</param>
/// <param name="Type">Discriminator. Always <c>host_apply_progress</c>.</param>
/// <param name="ExtensionData">Unknown keys captured for pass-through forward compatibility.</param>
public sealed record HostApplyProgressEvent : IEvent
{
    /// <summary>
    /// The constructor sets the discriminator so events built in code carry it without the caller
    /// naming it; deserialization still overwrites it from the JSON's type key.
    /// </summary>
    public HostApplyProgressEvent() { Type = "host_apply_progress"; }

    [JsonPropertyName("actor"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Actor { get; init; }

    [JsonPropertyName("base_hash"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseHash { get; init; }

    [JsonPropertyName("payload")]
    public required HostApplyProgressPayload Payload { get; init; }

    [JsonPropertyName("reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonPropertyName("source_project_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceProjectId { get; init; }

    [JsonPropertyName("type")]
    public string Type { get; init; }

    /// <summary>
    /// Keys this record does not model land here and are written back on serialization, so relaying
    /// an event keeps fields it does not know.
    /// </summary>
    [JsonExtensionData]
    public System.Collections.Generic.IDictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; init; }
}

/// <summary>The truthful mutation-queue state a host reports in a
/// <see cref="HostApplyProgressEvent"/> (the relayed counterpart of <see cref="HostApplyProgress"/>).</summary>
public sealed record HostApplyProgressPayload
{
    /// <summary>
    /// Mirrors HostApplyProgress without age_s and review_warnings, and has no extension data, so
    /// unknown payload keys are dropped when read.
    /// </summary>
    [JsonPropertyName("applied")]
    public required long Applied { get; init; }

    [JsonPropertyName("base_hash")]
    public required string BaseHash { get; init; }

    [JsonPropertyName("blocked")]
    public required long Blocked { get; init; }

    [JsonPropertyName("failure"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostApplyFailure? Failure { get; init; }

    [JsonPropertyName("held"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<HostHeldElement>? Held { get; init; }

    [JsonPropertyName("pending")]
    public required long Pending { get; init; }

    [JsonPropertyName("quiescent")]
    public required bool Quiescent { get; init; }
}
