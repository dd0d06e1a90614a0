namespace RevitAddin.Core;

/// <summary>
/// Establishes that a later recovery session came from the same Revit document.
/// </summary>
public static class ModelRecoverySessionAccess
{
    /// <summary>
    /// Documents are compared by reference. A null expected session id skips the session check
    /// entirely.
    /// </summary>
    public static bool Matches(
        string? currentSessionId,
        object? sessionDocument,
        object? currentDocument,
        string? expectedSessionId = null) =>
        currentDocument is not null
        && sessionDocument == currentDocument
        && (expectedSessionId is null || currentSessionId == expectedSessionId);
}
