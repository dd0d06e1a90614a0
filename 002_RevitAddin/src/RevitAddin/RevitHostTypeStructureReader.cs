using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// One placed instance, the live read of its host type, the design it was compared
/// against and how that type was first seen.
/// </summary>
internal sealed record FirstSightStamp(
    Element Instance,
    LiveHostTypeStructure Live,
    ILayeredHostCommand Design,
    HostTypeFirstSight Sight);

/// <summary>
/// The live read side of a host type's structure stamp (ADR-0010, slice 3):
/// `ReadType` hands the stack back as position-wise snapshots, read through the
/// minter's `TryGetStructure`.
///
/// A single thin reader; the core half of the shape, stamp parsing and the structure
/// fingerprint live in `RevitAddin.Core.HostTypeStructure`.
/// </summary>
internal static class RevitHostTypeStructureReader
{
    /// <summary>The layered host this element is, or <c>null</c> for anything else.</summary>
    internal static LayeredHostKind? KindOf(Element element) =>
        element switch
        {
            WallType => LayeredHostKind.Wall,
            FloorType => LayeredHostKind.Floor,
            CeilingType => LayeredHostKind.Ceiling,
            RoofType => LayeredHostKind.Roof,
            ToposolidType => LayeredHostKind.Toposolid,
            _ => null,
        };

    /// <summary>
    /// Whether a type is one of the five layered host types with a stack of its own to read: a
    /// curtain or stacked wall type, or a type without layers, is not.
    /// </summary>
    internal static bool IsLayeredHostType(HostObjAttributes type) =>
        KindOf(type) is not null && ReadType(type) is not null;

    /// <summary>
    /// Every placed host of one layered kind. The collector skips element types, so it
    /// counts *instances* only (ADR-0010: "instances, and only instances").
    /// </summary>
    internal static IEnumerable<HostObject> PlacedHosts(Document doc, LayeredHostKind kind)
    {
        FilteredElementCollector collector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
        // A kind outside the five layered hosts throws instead of yielding an empty sequence.
        FilteredElementCollector typed = kind switch
        {
            LayeredHostKind.Wall => collector.OfClass(typeof(Wall)),
            LayeredHostKind.Floor => collector.OfClass(typeof(Floor)),
            LayeredHostKind.Ceiling => collector.OfClass(typeof(Ceiling)),
            // A roof is collected by category rather than by class (ADR-0012).
            LayeredHostKind.Roof => collector.OfCategory(BuiltInCategory.OST_Roofs),
            LayeredHostKind.Toposolid => collector.OfClass(typeof(Toposolid)),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "not a layered host kind"),
        };

        // A category filter is not bound to a class, so anything it returns that is not a
        // HostObject is dropped here rather than failing the cast.
        return typed.OfType<HostObject>();
    }

    /// <summary>
    /// Reads one host type's stack through the minter, layer by layer in order - the
    /// core compares positionally. <c>null</c> for anything with no stack to read.
    /// </summary>
    internal static LiveHostTypeStructure? ReadType(HostObjAttributes type)
    {
        // Of the wall types only a basic wall carries a stack of its own; a curtain or
        // stacked wall type is not read.
        if (type is WallType { Kind: not WallKind.Basic } || RevitHostTypeMinter.TryGetStructure(type) is not { LayerCount: > 0 } structure)
        {
            // A curtain or stacked wall, a type with no structure, and a stack of zero layers all
            // land here alike.
            return null;
        }

        // A material id can dangle - a library host whose material was purged before
        // this ran. A dangling id reads as the honest empty name, so the panel shows
        // a blank cell to re-fill rather than refusing the whole type.
        Document doc = type.Document;
        IList<CompoundStructureLayer> layers = structure.GetLayers();

        // Layers keep their order from GetLayers, because the core compares stacks position by
        // position and a reorder would read as a different structure.
        List<ReadMaterialLayer> read = new List<ReadMaterialLayer>(layers.Count);
        foreach (CompoundStructureLayer layer in layers)
        {
            // The Revit width is converted to metres here, so the core and the fingerprint never
            // see internal units.
            read.Add(ReadMaterialLayer.FromHost(
                doc.GetElement(layer.MaterialId)?.Name ?? string.Empty,
                RevitLengthUnits.ToMeters(layer.Width),
                (int)layer.Function));
        }

        // RevitYear stays null when the version number does not parse as a year.
        return new LiveHostTypeStructure(
            type,
            read,
            RevitCompoundStructureRebuilder.ShellCounts(structure),
            CoreBoundaryYearLimits.TryParseYear(doc.Application.VersionNumber));
    }

    /// <summary>
    /// The structure object of one host type, in core metres - or <c>null</c> when the
    /// type has no readable stack.
    /// </summary>
    internal static Dictionary<string, object?>? ReadDrawn(HostObjAttributes? type)
    {
        LiveHostTypeStructure? live = ReadType(type!);
        if (live is null)
        {
            return null;
        }

        // No provenance is passed, so the drawn structure never carries the written-by flag that
        // PayloadFor adds.
        return HostTypeStructure.BuildStructure(live.Layers, live.Boundary, live.RevitYear, null);
    }
}

/// <summary>
/// One host type's stack and stamp, freshly read - the layers with their materials,
/// the shell counts, the software's year, the structure fingerprint and the layer
/// stamp on the type. The reader builds it; the payload is a projection of the same
/// live read.
/// </summary>
internal sealed record LiveHostTypeStructure(
    HostObjAttributes Type,
    IReadOnlyList<ReadMaterialLayer> Layers,
    CoreBoundaryPlan Boundary,
    int? RevitYear)
{
    /// <summary>The fingerprint of the layers as read.</summary>
    public string Fingerprint { get; } = StructureFingerprint.OfLayers(Layers);

    /// <summary>
    /// Read once, when the record is built, like Fingerprint, so both describe the type as it stood
    /// at that read and do not follow later edits.
    /// </summary>
    public HostTypeLayerStamp? LayerStamp { get; } = RevitHostTypeProvenance.ReadLayerStamp(Type);

    /// <summary>
    /// The structure payload with <see cref="RevitHostTypeProvenance.LayersWrittenByFennoRa"/>
    /// for the given instance and design.
    /// </summary>
    public Dictionary<string, object?> PayloadFor(Element instance, bool restoredByUndoRedo, ILayeredHostCommand design) =>
        HostTypeStructure.BuildStructure(
            Layers,
            Boundary,
            RevitYear,
            RevitHostTypeProvenance.LayersWrittenByFennoRa(instance, this, restoredByUndoRedo, design));
}
