namespace RevitAddin.Core;

/// <summary>
/// What one mapping row binds to in the live model: the element id, the command for that element,
/// and the document and identity that pair a same-name element back to its row.
/// </summary>
internal sealed record BoundElement(
    long ElementId,
    IElementCommand Command,
    string? DocumentKey = null,
    string? UniqueId = null,
    bool WrongTypeAnomaly = false,
    bool Adopted = false,
    HeldBack? HeldBack = null,
    string? DesignUid = null,
    string? ProjectId = null,
    IdentityStampValues? AcceptedIdentity = null)
{
    /// <summary>True when the element was adopted and its command creates a family or an
    /// imported mesh.</summary>
    public bool AdoptedGenericFamily { get; } =
        Adopted && (Command is CreateFamilyCommand || Command is CreateImportedMeshCommand);

    /// <summary>
    /// The command last written to the element: the command itself for an unknown baseline,
    /// otherwise the held-back record when there is one, else the command.
    /// </summary>
    public IElementCommand LastWritten =>
        this.Command is UnknownBaselineCommand ? this.Command : (this.HeldBack is { Record: { } record } ? record : Command);

    /// <summary>
    /// The command the element's fingerprint is taken from: the held-back record while it has
    /// unread changes, otherwise the command.
    /// </summary>
    public IElementCommand FingerprintedCommand => HeldBack is not { } held || held.Unread == 0
        ? Command
        : held.Record;
}
