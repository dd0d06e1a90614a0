namespace RevitAddin.Core;

/// <summary>
/// The lookup keys a human edit is retained under: the element's name, its IFC global id, and the references
/// it holds to hosts and levels.
/// </summary>
public static class HumanEditKeys
{
    /// <summary>
    /// The order here sets the order of reference keys after the name and IFC id.
    /// </summary>
    private static readonly string[] ReferenceFields = ["host_id", "level", "base_level", "top_level"];

    /// <summary>Keys of a human add; <c>null</c> when the posted element has no name.</summary>
    public static IReadOnlyList<string>? ForAdd(ElementSpec posted, ElementSpec? captured = null)
    {
        ArgumentNullException.ThrowIfNull(posted);
        if (string.IsNullOrEmpty(posted.Name))
            return null;
        // The name always comes first. Keys from the posted element precede those from the
        // captured one.
        List<string> keys = [posted.Name];
        if (!string.IsNullOrEmpty(posted.IfcGlobalId))
            keys.Add(posted.IfcGlobalId);
        AddReferences(posted, keys);
        if (captured is not null)
            AddReferences(captured, keys);
        return keys;
    }

    public static IReadOnlyList<string>? ForRevoke() => null;

    public static IReadOnlyList<string>? ForLevelDelete() => null;

    private static void AddReferences(ElementSpec spec, List<string> keys)
    {
        foreach (var field in ReferenceFields)
        {
            // Only non-empty string values are added, and a value already present by ordinal match
            // is skipped.
            if (spec.Fields.TryGetValue(field, out var value)
                && value is string text && text.Length > 0
                && !keys.Contains(text, StringComparer.Ordinal))
                keys.Add(text);
        }
    }
}
