namespace RevitAddin.Core;

/// <summary>
/// Checks whether recreated curtain lines kept the type their predecessors had.
/// </summary>
public static class CurtainPanelTypePreservation
{
    /// <summary>The one type every native type name agrees on, or null when there is none.</summary>
    public static string? UniformType(IReadOnlyList<string> nativeTypes)
    {
        var first = nativeTypes.Count > 0 ? nativeTypes[0] : null;
        // An empty list, or an empty first name, gives null, so blank names never count as
        // uniform.
        return first is { Length: > 0 } && nativeTypes.All(type => type == first) ? first : null;
    }

    /// <summary>Whether every recreated line carries the expected type.</summary>
    public static bool Retains(string? expected, IReadOnlyList<string> recreatedTypes)
    {
        // A null expectation never passes. An empty recreated list also fails, because its uniform
        // type is null.
        return expected is not null && UniformType(recreatedTypes) == expected;
    }
}
