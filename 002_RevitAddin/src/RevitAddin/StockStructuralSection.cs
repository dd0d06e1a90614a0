using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// A stock structural family from Revit's installed content library that may carry a requested
/// section: its family name, the type to load, and its path under the library root.
/// </summary>
internal sealed record StockStructuralSection(string FamilyName, string TypeName, string RelativePath)
{
    /// <summary>
    /// The stock families worth trying for a request, nearest first: the material and shape pick
    /// the family, the requested width and depth name its type in the project's minting unit.
    /// </summary>
    public static IEnumerable<StockStructuralSection> Seeds(StructuralSectionRequest request, StructuralMember member, bool mintsInInches)
    {
        var folder = member == StructuralMember.Column ? "Structural Columns" : "Structural Framing";
        var size = mintsInInches
            ? $"{Math.Round(request.WidthMeters / 0.0254)}x{Math.Round(request.DepthMeters / 0.0254)}"
            : $"{Math.Round(request.WidthMeters * 1000)} x {Math.Round(request.DepthMeters * 1000)}mm";
        var concrete = request.Material is StructuralMaterialClass.Concrete or StructuralMaterialClass.ReinforcedConcrete;
        if (request.ISection is not null && !concrete)
        {
            var family = member == StructuralMember.Column ? "W-Wide Flange-Column" : "W-Wide Flange";
            yield return new(family, size, Path.Combine(folder, "Steel", family + ".rfa"));
            yield break;
        }
        if (request.Material is StructuralMaterialClass.Wood)
        {
            var family = member == StructuralMember.Column ? "Timber-Column" : "Timber";
            yield return new(family, size, Path.Combine(folder, "Wood", family + ".rfa"));
        }
        if (request.Rectangle || concrete || request.Material is null)
        {
            var family = member == StructuralMember.Column ? "Concrete-Rectangular-Column" : "Concrete-Rectangular Beam";
            yield return new(family, size, Path.Combine(folder, "Concrete", family + ".rfa"));
        }
    }
}
