namespace RevitAddin.Core;

/// <summary>
/// The pure mapping between DSL layer function names and the integer values of the
/// built-in Revit <c>MaterialFunctionAssignment</c> enum, plus the preference
/// tie-break ordering used when understanding Revit compound layers.
/// </summary>
/// <remarks>
/// Revit carries a layer function as an integer (ADR 0008, ADR 0017). This table is the
/// only authoritative name-to-integer pairing for the built-in values the DSL knows;
/// <see cref="IsMembrane"/> and <see cref="IsCoreFunction"/> classify a DSL function
/// by its name alone (ADR 0029, ADR 0060).
/// </remarks>
public static class MaterialLayerFunctionMapping
{
    /// <summary>The built-in Revit <c>MaterialFunctionAssignment.Membrane</c> value.</summary>
    public const int Membrane = 100;

    /// <summary>
    /// The single integer the DSL's <c>structural_deck</c> string maps to at the
    /// Revit boundary (ADR 0050).
    /// </summary>
    public const int StructuralDeck = 200;

    /// <summary>
    /// The ordering rank every <em>unrecognized</em> shell layer receives in
    /// <see cref="ShellPriority"/> — greater than every recognized priority, so such a
    /// layer sorts after them all.
    /// </summary>
    public const int UnclassifiedShellPriority = 999;

    /// <summary>
    /// The built-in Revit function integer for each DSL function name, compared
    /// case-insensitively.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> Map =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["structure"] = 1,
            ["substrate"] = 2,
            ["insulation"] = 3,
            ["finish_1"] = 4,
            ["finish_2"] = 5,
            ["membrane"] = 100,
            ["structural_deck"] = 200,
        };

    /// <summary>
    /// The DSL functions that construct a structure; everything else is a shell layer.
    /// </summary>
    private static readonly IReadOnlySet<string> CoreFunctions =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "structure", "structural_deck" };

    /// <summary>The built-in Revit function integer for a DSL name, or <c>null</c> for an unknown name.</summary>
    public static int? TryMapFunction(string? function) =>
        function is not null && Map.TryGetValue(function, out var value) ? value : null;

    /// <summary>Whether the DSL function is a membrane (a vapor barrier or breather).</summary>
    public static bool IsMembrane(string? function) => TryMapFunction(function) == Membrane;

    /// <summary>
    /// Whether the DSL function constructs a structure rather than a shell layer:
    /// <c>structure</c> or <c>structural_deck</c> (ADR 0050).
    /// </summary>
    public static bool IsCoreFunction(string? function) =>
        function is not null && CoreFunctions.Contains(function);

    /// <summary>
    /// Where a DSL shell function sits in the preference tie-break — lower wins —
    /// or <c>null</c> for the membrane, which is not a shell layer and never
    /// enters this ordering (ADR 0029). <c>structure</c> and <c>structural_deck</c>
    /// share priority 1. An unknown name is a host boundary case, reported as
    /// <see cref="UnclassifiedShellPriority"/> (ADR 0017).
    /// </summary>
    public static int? ShellPriority(string? function) =>
        TryMapFunction(function) switch
        {
            1 or StructuralDeck => 1,
            2 => 2,
            3 => 3,
            4 => 4,
            5 => 5,
            Membrane => null,
            _ => UnclassifiedShellPriority,
        };

    /// <summary>
    /// The export boundary's inverse of <see cref="TryMapFunction"/>: the DSL
    /// string a Revit built-in function value round-trips back to (ADR 0021).
    /// <c>null</c> for any value outside the built-ins the table knows.
    /// </summary>
    public static string? ToDslFunction(int revitValue) => revitValue switch
    {
        1 => "structure",
        2 => "substrate",
        3 => "insulation",
        4 => "finish_1",
        5 => "finish_2",
        Membrane => "membrane",
        StructuralDeck => "structural_deck",
        _ => null,
    };
}
