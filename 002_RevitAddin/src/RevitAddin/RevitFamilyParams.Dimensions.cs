/*
 * Lists the parameters of an element that may hold one section dimension, yielding the built-in
 * section parameters first and then parameters found by family names, and never yielding two that
 * share a definition name.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

internal static partial class RevitFamilyParams
{
    /// <summary>
    /// The parameters that carry one dimension of a family type or instance, in the order a reading
    /// prefers them: the built-in section parameters first, then the names families use for it.
    /// </summary>
    private static IEnumerable<Parameter> DimensionParameters(Element? element, SymbolDimension dimension)
    {
        // Being an iterator, this null check runs only when the sequence is first enumerated, and
        // a null element yields nothing.
        if (element is null) yield break;
        // Dimensions without an arm fall to the default and yield nothing, while Height maps to
        // names only, with no built-in parameter.
        var (builtIns, names) = dimension switch
        {
            SymbolDimension.Width => (new[] { BuiltInParameter.STRUCTURAL_SECTION_WIDTH, BuiltInParameter.STRUCTURAL_FOUNDATION_WIDTH }, new[] { "Width", "b", "Rough Width" }),
            SymbolDimension.Height => (Array.Empty<BuiltInParameter>(), new[] { "Height", "h", "Rough Height" }),
            SymbolDimension.Depth => (new[] { BuiltInParameter.DEPTH, BuiltInParameter.STRUCTURAL_FOUNDATION_THICKNESS }, new[] { "Depth", "d", "Thickness" }),
            SymbolDimension.WebThickness or SymbolDimension.ISectionWebThickness => (Array.Empty<BuiltInParameter>(), new[] { "Web Thickness", "tw" }),
            SymbolDimension.FlangeThickness or SymbolDimension.ISectionFlangeThickness => (Array.Empty<BuiltInParameter>(), new[] { "Flange Thickness", "tf" }),
            SymbolDimension.WebFillet or SymbolDimension.ISectionWebFilletRadius => (Array.Empty<BuiltInParameter>(), new[] { "Web Fillet", "r" }),
            _ => (Array.Empty<BuiltInParameter>(), Array.Empty<string>()),
        };
        // Ordinal, so "Width" and "width" count as different names.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var builtIn in builtIns)
            if (element.get_Parameter(builtIn) is { } parameter && seen.Add(parameter.Definition.Name))
                yield return parameter;
        // A name lookup that finds a parameter whose definition name was already yielded, such as
        // a built-in one named "Width", is skipped.
        foreach (var name in names)
            if (element.LookupParameter(name) is { } parameter && seen.Add(parameter.Definition.Name))
                yield return parameter;
    }
}
