namespace RevitAddin.Core;

/// <summary>
/// Why a document's stored project state could not be read: the part that failed (the binding
/// stamp or the accepted checkpoint) and the reader's message.
/// </summary>
public sealed partial record StoredProjectProblem(string Part, string Message)
{
    /// <summary>The user-facing reason sync is refused while the stored state is unreadable.</summary>
    public string Summary =>
        $"its stored Lanlafen AI {Part} could not be read ({Message}); nothing is applied until it is repaired or the document is reconnected";

    /// <summary>The operation hold the pane reports while the stored state is unreadable.</summary>
    public NativeOperationHoldNotice Notice =>
        new(NativeOperationHoldReason.StoredStateUnreadable, $"the stored Lanlafen AI {Part} could not be read ({Message})");

    /// <summary>An unreadable project stamp is the binding problem; a readable or absent one is none.</summary>
    public static StoredProjectProblem? Binding(ProjectStampReading reading) =>
        reading.Unreadable is { } unreadable ? new StoredProjectProblem("binding", unreadable.Message) : null;
}
