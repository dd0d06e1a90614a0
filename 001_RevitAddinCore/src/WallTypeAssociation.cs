namespace RevitAddin.Core;

/// <summary>The type entry a wall is associated with: name, kind and, where known, width and function.</summary>
public static class WallTypeAssociation
{
    public static Dictionary<string, object> Build(string name, string kindName, double? widthMeters,
        string? function, string familyName = "")
    {
        // Converted to the DSL spelling first, so the "basic" test below compares like with like.
        string kind = WallKindRetype.ToDslKind(kindName);
        var entry = new Dictionary<string, object> { ["name"] = name, ["kind"] = kind };
        RevitTypeParts.Add(entry, familyName, name);
        // Only a basic wall names a width.
        if (kind == "basic" && widthMeters is { } width)
        {
            entry["width"] = width;
        }

        // Only null omits the key; an empty function is still written.
        if (function != null)
        {
            entry["function"] = function;
        }

        return entry;
    }
}
