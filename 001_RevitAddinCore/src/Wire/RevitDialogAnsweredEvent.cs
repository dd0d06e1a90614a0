using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Additive companion event emitted only under the v0.16.1
/// <c>TransactionGroup</c>-active sync window when the existing
/// <c>ModelNotSavedActive</c> + <c>IgnoreDialog</c> path (Layer 1 M-B1,
/// v0.15.14) consumes a Revit pre-arm
/// <c>DialogBoxShowing</c> event. Mirrors the
/// <c>MisleadingPublishSuccess</c> pattern: a diagnostic-only signal
/// that does NOT alter the Pending success envelope and does NOT change
/// the file-writing decision graph. Telemetry / CI grep surface only
/// (per DA V0161-DA-001 CCR-002).
/// <para>
/// Outside the v0.16.1 window (no active <c>TransactionGroup</c>) the
/// same dialog event still emits <c>ModelNotSavedActive</c> per the
/// existing M-B1 contract; only the additive companion event is
/// suppressed so the historical wire shape is preserved byte-equal
/// for pre-v0.16.1 captures (per L-1.7.10-011 — additive-nullable +
/// omit-when-null per L-1.10.2-017).
/// </para>
/// </summary>
public sealed record RevitDialogAnsweredEvent : IEvent
{
    /// <summary>
    /// The bridge-known actor (passed in via
    /// <c>CombinedCommand.Execute(commandData, errorMessage, elements, ActorName)</c>).
    /// </summary>
    [JsonPropertyName("actor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Actor { get; init; }

    /// <summary>
    /// Always <c>null</c> on this additive event — the file it would
    /// report against is the OPEN project RVT during the v0.16.1
    /// orchestrator-spawned save (i.e. the success envelope's
    /// <c>SafeCenterBackup</c> produced by the v0.15.15 pre-arm gate,
    /// per L-1.10.2-003 in-flight-RVT preservation). On the cross-
    /// project backup-destination diagnostic path (the existing
    /// M-B1 emit) the slice increments its own additive
    /// <c>--base-hash-v4</c> companion; this event itself carries
    /// no base_hash because it is emitted from inside the regen-
    /// fault window where <c>file_writing_blocked: true</c> has
    /// already been set on the Pending success envelope.
    /// </summary>
    [JsonPropertyName("base_hash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseHash { get; init; }

    /// <summary>
    /// Always populated: the structured dialog-answer payload (title /
    /// message / dialog_id / answer / accepted). This replaces the
    /// previous <c>SafeCenterBackup</c> payload slot on this event per
    /// REEXEC-03-DA-005.
    /// </summary>
    [JsonPropertyName("payload")]
    public required RevitDialogAnsweredPayload Payload { get; init; }

    /// <summary>
    /// Always <c>"software_block"</c> in v0.16.1: per
    /// <c>RemediationClassifier.cs:775</c> the classifier already emits
    /// the <c>ModelNotSavedActive</c> Diagnostics entry with
    /// <c>reason="software_block"</c>, so the additive event reuses the
    /// same value (PA-3 satisfied per
    /// approval record).
    /// </summary>
    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    /// <summary>
    /// Always <c>null</c> on this additive event: the dialog itself is
    /// cross-project context, and the v0.16.1 fix is the LOCAL save
    /// itself. The orchestrator already resolves source_project_id
    /// from the strict whitelist on the primary ConflictReport entry.
    /// Reserved as additive-nullable for symmetry with
    /// <c>MisleadingPublishSuccessEvent</c>.
    /// </summary>
    [JsonPropertyName("source_project_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceProjectId { get; init; }

    /// <summary>
    /// Always <c>"revit_dialog_answered"</c>. Snake-case wire-form
    /// literal mirrors the other home-brew event types
    /// (<c>write_back_pending</c>, <c>guid_generated</c>, ...).
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "revit_dialog_answered";

    /// <summary>
    /// D-004 additive-nullable passthrough for any wire keys v0.16.1.0004
    /// does not yet emit. Absent <c>extension_data</c> (every actual
    /// emission today) serialises byte-identical to v0.16.1.0003.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
