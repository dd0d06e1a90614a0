namespace RevitAddin.Core;

/// <summary>
/// The family and type halves of a placed handle's address.
/// </summary>
public static class RevitTypeParts
{
    /// <summary>Record both halves when the family is known; a symbol with no
    /// family leaves the pair out rather than inventing one.</summary>
    public static void Add(Dictionary<string, object?> association, string? familyName, string? typeName)
    {
        ArgumentNullException.ThrowIfNull(association);
        // A null or empty family leaves the dictionary untouched, and any pair already in it
        // stays. A null type name is still written.
        if (string.IsNullOrEmpty(familyName)) return;
        association["family"] = familyName;
        association["type_name"] = typeName;
    }
}
