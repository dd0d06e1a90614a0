using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Structured payload carried by the additive
/// <c>RevitDialogAnsweredEvent</c>. Captures the dialog Revit
/// pre-armed (title / message / DialogId) and the answer the addin
/// applied (<c>IgnoreDialog</c> when a v0.16.1 <c>TransactionGroup</c>
/// is active). Mirrors the
/// <c>MisleadingPublishSuccessPayload</c> pattern: a small typed record
/// with snake-case wire keys via <c>[JsonPropertyName]</c>.
/// </summary>
public sealed record RevitDialogAnsweredPayload
{
    /// <summary>
    /// <c>true</c> when v0.16.1 <c>TransactionGroup</c>-active path
    /// applied <c>IgnoreDialog</c> to a bookkeeping dialog; <c>false</c>
    /// when no <c>TransactionGroup</c> is active and v0.10.0..v0.16.0
    /// behavior (let the dialog through, emit
    /// <c>ModelNotSavedActive</c>) is preserved.
    /// </summary>
    [JsonPropertyName("accepted")]
    public required bool Accepted { get; init; }

    /// <summary>
    /// <c>"ignore_dialog"</c> when v0.16.1 sets <c>Accepted = true</c>;
    /// <c>"none"</c> when v0.16.1 leaves the dialog to surface normally.
    /// </summary>
    [JsonPropertyName("answer")]
    public required string Answer { get; init; }

    /// <summary>
    /// The Revit <c>DialogId</c> from the <c>DialogBoxShowing</c>
    /// event arguments — the identifier the v0.16.1 handler keys its
    /// M-B1..M-B5 strict-title-token allowlist off.
    /// </summary>
    [JsonPropertyName("dialog_id")]
    public required string DialogId { get; init; }

    /// <summary>
    /// Optional longer text body from the
    /// <c>DialogBoxShowing</c> event (Revit's
    /// <c>GetAdditionalText()</c> / <c>Message</c> property). Omitted
    /// on the wire when null.
    /// </summary>
    [JsonPropertyName("message")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Message { get; init; }

    /// <summary>
    /// The Revit dialog window title captured from
    /// <c>UIDialogTitle</c> argument (e.g. <c>"Saving Error"</c>,
    /// <c>"Persistent file handle has been closed."</c>,
    /// <c>"Mining for Intelligence: Saving Error"</c>).
    /// </summary>
    [JsonPropertyName("title")]
    public required string Title { get; init; }
}
