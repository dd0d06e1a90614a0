namespace RevitAddin.Core;

/// <summary>Maps the DSL's closed wall-function vocabulary to Revit's <c>WallFunction</c> enum integers.</summary>
/// <remarks>interior=0, exterior=1, foundation=2, retaining=3, soffit=4, core_shaft=5. <c>ToDslFunction</c> is the
/// exact reverse.</remarks>
public static class WallFunctionResolution
{
    /// <summary>
    /// Lookup is case-insensitive, so "Exterior" maps to 1, but ToDslFunction always returns
    /// lowercase.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> Map = new Dictionary<string, int>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["interior"] = 0,
        ["exterior"] = 1,
        ["foundation"] = 2,
        ["retaining"] = 3,
        ["soffit"] = 4,
        ["core_shaft"] = 5
    };

    /// <summary>
    /// A null or unrecognised name gives null, never a default function.
    /// </summary>
    public static int? TryMapFunction(string? function)
        => function is not null && Map.TryGetValue(function, out var value) ? value : null;

    /// <summary>
    /// Integers outside 0–5 return null.
    /// </summary>
    public static string? ToDslFunction(int revitValue) => revitValue switch
    {
        0 => "interior",
        1 => "exterior",
        2 => "foundation",
        3 => "retaining",
        4 => "soffit",
        5 => "core_shaft",
        _ => null
    };
}
