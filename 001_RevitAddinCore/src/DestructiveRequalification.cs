namespace RevitAddin.Core;

/// <summary>One element requalified from disk by the destructive path — recorded, never silent.</summary>
public sealed record DestructiveRequalification(
    string Name,
    long ElementId,
    /// <summary>The fields that were discarded.</summary>
    System.Collections.Generic.IReadOnlyList<string> Fields,
    /// <summary>True when the managed program re-derived the element from user-entered parameters
    /// (walls, floors, and the like); false when only the recorded fields were stripped.</summary>
    bool ReDerived);
