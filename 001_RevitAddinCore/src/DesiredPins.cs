namespace RevitAddin.Core;

/// <summary>
/// The pin state a design asks for: the stated pin per entity name, the names whose data read,
/// the first name seen for each IfcGlobalId, the names held out because their data did not read,
/// whether a known type failed to read, and the names that must stay untouched.
/// </summary>
public sealed record DesiredPins(
    IReadOnlyDictionary<string, bool> PinnedByName,
    IReadOnlySet<string> ReadableNames,
    IReadOnlyDictionary<string, string> NameByIfcGlobalId,
    IReadOnlySet<string> HeldOut,
    bool StrayedToPinned)
{
    /// <summary>A design that states nothing.</summary>
    public static DesiredPins None { get; } = new(
        new Dictionary<string, bool>(StringComparer.Ordinal),
        new HashSet<string>(StringComparer.Ordinal),
        new Dictionary<string, string>(StringComparer.Ordinal),
        new HashSet<string>(StringComparer.Ordinal),
        false);

    /// <summary>Names no pin work may touch.</summary>
    public IReadOnlySet<string> Untouchable { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The pin the design states for an entity name, or null when it states none.</summary>
    public bool? DesiredFor(string name) => PinnedByName.TryGetValue(name, out bool pinned) ? pinned : null;

    /// <summary>
    /// The entity name a key refers to: the key itself when it is an entity name of the design,
    /// else the name carrying it as IfcGlobalId, else null.
    /// </summary>
    public string? NameOf(string? key)
    {
        if (key is null) return null;
        if (ReadableNames.Contains(key) || HeldOut.Contains(key)) return key;
        return NameByIfcGlobalId.TryGetValue(key, out string? name) ? name : null;
    }
}
