/*
 * Reads a Revit document into a FamilyLibrary made of loadable family symbols, wall, floor,
 * ceiling, roof and railing system types, and levels. Read collects the sorted FamilySymbol ids,
 * measures their plan bounds in one call, turns each symbol into a fact while checking the token,
 * and passes the facts to Shape, which adds system types and levels. Cancellation stops the symbol
 * loop without throwing, so a partial library is still shaped and returned. ReadRailingTypes is a
 * narrower path carrying only railing system types, with no symbols and null levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RoofType = Autodesk.Revit.DB.RoofType;
using CeilingType = Autodesk.Revit.DB.CeilingType;
using FloorType = Autodesk.Revit.DB.FloorType;
using WallType = Autodesk.Revit.DB.WallType;

namespace RevitAddin;

/// Bulk Revit read for the family-library projection. The shaping rules themselves
/// live in FamilyLibraryShaper.
public static class RevitFamilyLibraryReader
{
    public static FamilyLibrary Read(Document document, CancellationToken token)
    {
        var loadableSymbols = new List<LoadableSymbolFact>();
        // Ids are sorted ascending, so symbols are visited in the same order on every read.
        var loadableSymbolIds = LoadableSymbolIds(document);
        // If the token is already cancelled, measuring is skipped and an empty map is used; the
        // symbol loop then breaks before its first symbol.
        var measuredPlanBounds = token.IsCancellationRequested
            ? (IReadOnlyDictionary<long, double[]>)new Dictionary<long, double[]>()
            : RevitFamilyParams.MeasureInactivePlanBounds(document, loadableSymbolIds);
        foreach (var symbolId in loadableSymbolIds)
        {
            // Breaking keeps the facts read so far; Shape then still reads system types and
            // levels, which take no token.
            if (token.IsCancellationRequested) break;
            if (ReadLoadableSymbol(document, symbolId, measuredPlanBounds) is { } fact)
                loadableSymbols.Add(fact);
        }
        return Shape(document, loadableSymbols);
    }

    public static List<long> LoadableSymbolIds(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        using var symbols = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol));
        // Element ids are taken as their long Value and sorted ascending.
        return [.. symbols.Select(symbol => symbol.Id.Value).Order()];
    }

    /// Returns null for symbols the loadable-symbol projection excludes.
    public static LoadableSymbolFact? ReadLoadableSymbol(
        Document document,
        long symbolId,
        IReadOnlyDictionary<long, double[]> measuredPlanBounds)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(measuredPlanBounds);
        // An id that no longer resolves, or resolves to another kind of element, is skipped.
        if (document.GetElement(new ElementId(symbolId)) is not FamilySymbol symbol) return null;
        // Symbols without a family and in-place families are excluded.
        if (symbol.Family is not { } family || family.IsInPlace) return null;
        // A missing category gives an empty name, which then also serves as the family-name
        // fallback and the input to the IFC mapping.
        var category = symbol.Category?.Name ?? string.Empty;
        return new LoadableSymbolFact(
            category,
            NonEmpty(family.Name, category),
            symbol.Name,
            FamilyLibraryMapping.IfcTypeFor(category, isSystem: false),
            RevitFamilyParams.HostOf(family),
            false,
            false,
            RevitFamilyParams.ForSymbol(symbol, measuredPlanBounds.GetValueOrDefault(symbolId)),
            RevitFamilyParams.WritableParamNames(symbol));
    }

    public static FamilyLibrary Shape(Document document, IReadOnlyList<LoadableSymbolFact> loadableSymbols)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(loadableSymbols);
        // System types and levels are read fresh from the document on each call.
        var systemTypes = ReadSystemTypes(document);
        var levels = ReadLevels(document);
        return FamilyLibraryShaper.Shape(systemTypes, loadableSymbols, levels);
    }

    /// A family library holding only the document's railing types, without loadable
    /// symbols or levels.
    public static FamilyLibrary ReadRailingTypes(Document document)
    {
        var systemTypes = new List<SystemTypeFact>();
        AppendSystemTypeFacts(document, typeof(Autodesk.Revit.DB.Architecture.RailingType),
            BuiltInCategory.OST_StairsRailing, systemTypes);
        // An empty symbol list and null levels give a library holding only railing types.
        return FamilyLibraryShaper.Shape(systemTypes, [], null);
    }

    /// <summary>
    /// The category in each pair is used only to look up the default type; each fact's category
    /// name comes from the type element itself.
    /// </summary>
    static readonly (Type ElementType, BuiltInCategory Category)[] SystemTypeClasses =
    [
        (typeof(WallType), BuiltInCategory.OST_Walls),
        (typeof(FloorType), BuiltInCategory.OST_Floors),
        (typeof(CeilingType), BuiltInCategory.OST_Ceilings),
        (typeof(RoofType), BuiltInCategory.OST_Roofs),
        (typeof(Autodesk.Revit.DB.Architecture.RailingType), BuiltInCategory.OST_StairsRailing),
    ];

    static List<SystemTypeFact> ReadSystemTypes(Document document)
    {
        var facts = new List<SystemTypeFact>();
        foreach (var (elementType, category) in SystemTypeClasses)
            AppendSystemTypeFacts(document, elementType, category, facts);
        return facts;
    }

    static void AppendSystemTypeFacts(Document document, Type elementType,
        BuiltInCategory category, List<SystemTypeFact> facts)
    {
        // Read once per element class, before the types are enumerated.
        var defaultType = DefaultTypeId(document, category);
        using var collector = new FilteredElementCollector(document);
        foreach (var elementTypeInstance in collector.OfClass(elementType).Cast<ElementType>())
        {
            var typeCategory = elementTypeInstance.Category?.Name ?? string.Empty;
            // A type is marked default only when the default id could be read and equals this
            // type's id.
            facts.Add(new SystemTypeFact(
                typeCategory,
                NonEmpty(elementTypeInstance.FamilyName, typeCategory),
                elementTypeInstance.Name,
                FamilyLibraryMapping.IfcTypeFor(typeCategory, isSystem: true),
                defaultType != ElementId.InvalidElementId && elementTypeInstance.Id == defaultType,
                RevitFamilyParams.ForSystemType(elementTypeInstance),
                RevitFamilyParams.LayersFor(elementTypeInstance)));
        }
    }

    /// The document's current default type for a category, or InvalidElementId when
    /// it cannot be read.
    static ElementId DefaultTypeId(Document document, BuiltInCategory category)
    {
        // Any exception yields InvalidElementId, so no type of that category is marked default.
        try { return document.GetDefaultElementTypeId(MapDefaultKind(category)); }
        catch (Exception) { return ElementId.InvalidElementId; }
    }

    /// The element-type-group key for a category's element class — the selector that
    /// DefaultTypeId passes to GetDefaultElementTypeId.
    static ElementTypeGroup MapDefaultKind(BuiltInCategory category) => category switch
    {
        BuiltInCategory.OST_Walls => ElementTypeGroup.WallType,
        BuiltInCategory.OST_Floors => ElementTypeGroup.FloorType,
        BuiltInCategory.OST_Ceilings => ElementTypeGroup.CeilingType,
        BuiltInCategory.OST_Roofs => ElementTypeGroup.RoofType,
        BuiltInCategory.OST_StairsRailing => ElementTypeGroup.StairsRailingType,
        _ => ElementTypeGroup.WallType,
    };

    /// <summary>
    /// One entry per Level element in collector order, with no sorting.
    /// </summary>
    internal static List<LevelEntry> ReadLevels(Document document)
    {
        var levels = new List<LevelEntry>();
        using var collector = new FilteredElementCollector(document);
        foreach (var level in collector.OfClass(typeof(Autodesk.Revit.DB.Level)).Cast<Autodesk.Revit.DB.Level>())
            levels.Add(LevelEntryOf(level));
        return levels;
    }

    /// One level's published entry: its name and its project elevation in meters.
    internal static LevelEntry LevelEntryOf(Autodesk.Revit.DB.Level level) => new()
    {
        Name = level.Name,
        ElevationM = RevitFamilyParams.ToMeters(RevitLevelElevation.ProjectFeet(level)),
    };

    /// <summary>
    /// Whitespace-only counts as empty; for example, a family name of "  " with category "Doors"
    /// becomes "Doors".
    /// </summary>
    static string NonEmpty(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;
}
