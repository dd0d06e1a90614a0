namespace RevitAddin.Core;

/// <summary>
/// One ordinary-path reading superseded by the destructive path, recorded before it is lost so
/// no declared justification disappears with a file the user no longer has.
/// </summary>
public sealed record DestructiveRequalificationReading(
    string NativeUniqueId,
    /// <summary>The DesignUid the reading carried, "<c>-</c>" when it carried none.</summary>
    string Evidence,
    /// <summary>Why the destructive path superseded it; empty when no declared decision replaced it.</summary>
    string Replacing);
