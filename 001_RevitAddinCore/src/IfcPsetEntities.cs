/*
 * Keeps IFC entity names in string arrays and derives Element as the union of the owned names,
 * FamilyLibraryMapping's loadable instance types and the stock export classes, with ordinal
 * duplicates removed.
 */
using System;
using System.Linq;

namespace RevitAddin.Core;

internal static class IfcPsetEntities
{
    internal static readonly string[] Owned =
    [
        "IfcWall", "IfcSlab", "IfcColumn", "IfcDoor", "IfcWindow", "IfcSpace",
        "IfcRailing", "IfcStair", "IfcStairFlight", "IfcRamp", "IfcRampFlight",
        "IfcCovering", "IfcCeiling", "IfcBeam", "IfcMember", "IfcRoof",
        "IfcElementAssembly", "IfcBuildingElementProxy", "IfcGeographicElement",
        "IfcBuildingStorey",
    ];

    internal static readonly string[] StockLoadableFamilyExportClasses =
    [
        "IfcFlowTerminal", "IfcFurniture", "IfcSystemFurnitureElement",
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Owned and
    /// StockLoadableFamilyExportClasses, or it would read them as null and throw.
    /// </summary>
    internal static readonly string[] Element = Owned
        .Concat(FamilyLibraryMapping.LoadableInstanceIfcTypes)
        .Concat(StockLoadableFamilyExportClasses)
        .Distinct(StringComparer.Ordinal)
        .ToArray();
}
