/*
 * Lists the types a document can place, optionally narrowed to one built-in category, and names
 * that category's default type. Read fills one list with loadable FamilySymbols first, then system
 * types: those found by class from a fixed table, then ramp types found by category. It sorts the
 * list at the end. Ids are element id values as decimal strings, the same form DefaultId returns.
 * A blank family name falls back to the category name.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Every family type a host can place as-is — loadable FamilySymbols and system types —
/// sorted by category, family and type name. Each id is the bare element id.
/// </summary>
internal static class RevitFamilyTypeReader
{
    public static IReadOnlyList<FamilyTypeItem> Read(
        Document doc, BuiltInCategory? category)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var items = new List<FamilyTypeItem>();
        ReadLoadable(doc, category, items);
        ReadSystem(doc, category, items);
        // Ordinal comparisons give the same order on any culture. OrderBy is stable, so items with
        // equal keys keep their insertion order: loadable before system.
        return [.. items
            .OrderBy(i => i.Category, StringComparer.Ordinal)
            .ThenBy(i => i.Family, StringComparer.Ordinal)
            .ThenBy(i => i.TypeName, StringComparer.Ordinal)];
    }

    private static void ReadLoadable(
        Document doc, BuiltInCategory? category, List<FamilyTypeItem> items)
    {
        using var collector = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol));
        // A null category applies no filter, so symbols from every category are read.
        if (category is { } bic) collector.OfCategory(bic);
        // The list is materialized because it is walked twice: once for the plan-bounds lookup and
        // once to build the items.
        var symbols = collector.Cast<FamilySymbol>().ToList();
        // One read of the remembered plan bounds for the whole list.
        var planBounds = RevitFamilyParams.RememberedPlanBounds(doc, symbols.Select(symbol => symbol.Id.Value));
        foreach (var symbol in symbols)
        {
            var family = symbol.Family;
            if (family is null || family.IsInPlace) continue;   // in-place is never reused in place
            var categoryName = symbol.Category?.Name ?? string.Empty;
            // For example, a family with a blank name under the Doors category is listed with the
            // family name "Doors".
            var familyName = NonEmpty(family.Name, categoryName);
            // A symbol with no remembered plan bounds gets the dictionary's default value.
            items.Add(new FamilyTypeItem(
                symbol.Id.Value.ToString(),
                FamilyTypeItem.DisplayName(familyName, symbol.Name),
                categoryName,
                "loadable",
                familyName,
                symbol.Name,
                FamilyLibraryMapping.IfcTypeFor(categoryName, isSystem: false),
                RevitFamilyParams.ForSymbol(symbol, planBounds.GetValueOrDefault(symbol.Id.Value))));
        }
    }

    /// <summary>
    /// Pairing each class with its category lets the category filter skip a class before any
    /// collector is built.
    /// </summary>
    private static readonly (Type Class, BuiltInCategory Category)[] SystemTypeClasses =
    [
        (typeof(WallType), BuiltInCategory.OST_Walls),
        (typeof(FloorType), BuiltInCategory.OST_Floors),
        (typeof(CeilingType), BuiltInCategory.OST_Ceilings),
        (typeof(RoofType), BuiltInCategory.OST_Roofs),
        (typeof(RailingType), BuiltInCategory.OST_StairsRailing),
        (typeof(StairsType), BuiltInCategory.OST_Stairs),
    ];

    private static void ReadSystem(
        Document doc, BuiltInCategory? category, List<FamilyTypeItem> items)
    {
        foreach (var (typeClass, bic) in SystemTypeClasses)
        {
            // For example, asking for OST_Floors collects only FloorType here and then skips the
            // ramp pass.
            if (category is { } wanted && wanted != bic) continue;
            using var collector = new FilteredElementCollector(doc).OfClass(typeClass);
            foreach (var type in collector.Cast<ElementType>())
                AddSystemType(type, items);
        }
        // Ramp types have no class of their own, so they are found by category.
        if (category is { } bicValue && bicValue != BuiltInCategory.OST_Ramps)
            return;
        // Reached only when no category was given or the category is OST_Ramps.
        using var ramps = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Ramps)
            .WhereElementIsElementType();
        foreach (var type in ramps.Cast<ElementType>())
            AddSystemType(type, items);
    }

    private static void AddSystemType(ElementType type, List<FamilyTypeItem> items)
    {
        var categoryName = type.Category?.Name ?? string.Empty;
        var familyName = NonEmpty(type.FamilyName, categoryName);
        items.Add(new FamilyTypeItem(
            type.Id.Value.ToString(),
            FamilyTypeItem.DisplayName(familyName, type.Name),
            categoryName,
            "system",
            familyName,
            type.Name,
            FamilyLibraryMapping.IfcTypeFor(categoryName, isSystem: true),
            RevitFamilyParams.ForSystemType(type)));
    }

    /// <summary>
    /// The category's own default family type — the same one a plain placement would pick — or
    /// null when there is no category, the category has none, or the host refuses to say.
    /// </summary>
    public static string? DefaultId(Document doc, BuiltInCategory? category)
    {
        // Without a category there is nothing to ask the host for.
        if (category is not { } bic)
            return null;
        try
        {
            // Categories served by system types use their ElementTypeGroup; any other category
            // asks for its default family type by category id.
            var id = bic switch
            {
                BuiltInCategory.OST_Walls => doc.GetDefaultElementTypeId(ElementTypeGroup.WallType),
                BuiltInCategory.OST_Ramps => doc.GetDefaultElementTypeId(ElementTypeGroup.RampType),
                BuiltInCategory.OST_Floors => doc.GetDefaultElementTypeId(ElementTypeGroup.FloorType),
                BuiltInCategory.OST_Ceilings => doc.GetDefaultElementTypeId(ElementTypeGroup.CeilingType),
                BuiltInCategory.OST_Roofs => doc.GetDefaultElementTypeId(ElementTypeGroup.RoofType),
                BuiltInCategory.OST_Stairs => doc.GetDefaultElementTypeId(ElementTypeGroup.StairsType),
                BuiltInCategory.OST_StairsRailing => doc.GetDefaultElementTypeId(ElementTypeGroup.StairsRailingType),
                _ => doc.GetDefaultFamilyTypeId(new ElementId(bic)),
            };
            // An invalid id means the host has no default, which is reported as null rather than
            // as the invalid id's value.
            return id is { } nonNull && nonNull != ElementId.InvalidElementId
                ? nonNull.Value.ToString()
                : null;
        }
        catch (Exception)
        {
            // Any host exception, such as one for a category that takes no default, yields null
            // instead of failing the caller.
            return null;
        }
    }

    /// <summary>
    /// Whitespace-only names count as empty.
    /// </summary>
    private static string NonEmpty(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
