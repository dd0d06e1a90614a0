using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Measures one mullion type's corner convention by building a throwaway L. The L is two
/// perpendicular curtain walls meeting at a corner, capped with the type in one end slot. The probe
/// regenerates, reads the actual mullion, and rolls the trial back so the model is left as it was.
/// </summary>
internal static class RevitCornerMullionProbe
{
    /// <summary>Per document: every type this process has measured, keyed by the type's element id.</summary>
    private static readonly ConditionalWeakTable<Document, Dictionary<long, MullionShape>> Measured = [];

    /// <summary>Length and height of each of the L's two walls.</summary>
    private const double TrialLengthFeet = 10d;

    /// <summary>
    /// The first wall runs from here, in feet, to the corner at (-29990, -30000, 0).
    /// </summary>
    private static readonly XYZ TrialOrigin = new(-30000, -30000, 0);

    /// <summary>Measures <paramref name="type"/>. Returns null when a needed parameter value is missing,
    /// when the document is read-only, or when Revit builds no corner mullion from this type.</summary>
    internal static MullionShape? Measure(MullionType type, IReadOnlyDictionary<MullionParameter, double> values)
    {
        var document = type.Document;
        var table = Measured.GetOrCreateValue(document);
        // Entries live only as long as their document. Only non-null results are stored, so a
        // failed probe is retried on the next call, while a cache hit skips the parameter and
        // read-only checks.
        if (table.TryGetValue(type.Id.Value, out var cached)) return cached;
        if (!values.TryGetValue(MullionParameter.Leg1, out var extrusion)
            || !values.TryGetValue(MullionParameter.Leg2, out var window)
            || !values.TryGetValue(MullionParameter.CornerThickness, out var rotationDirection)
            || document.IsReadOnly) return null;
        var footprint = RolledBack(document, () => Footprint(document, type));
        var measured = footprint is null ? null
            : CornerMullionFootprint.Classify(footprint, extrusion, window, rotationDirection, Math.PI / 2);
        Log.Debug("[corner probe] mullion type {Type} ({Id}) measured as {Shape} from {Points} footprint points",
            type.Name, type.Id.Value, measured,
            footprint?.Count);
        if (measured is { } shape) table[type.Id.Value] = shape;
        return measured;
    }

    /// <summary>
    /// Only Revit API refusals become null; any other exception reaches the caller.
    /// </summary>
    private static T? RolledBack<T>(Document doc, Func<T?> trial) where T : class
    {
        try
        {
            return RevitDocumentWriteGuard.ReadByRolledBackTrialAnywhere(doc,
                FennoRaTransactionName.For(TransactionOp.SyncCurtainGrids, "Corner Mullion Probe", null),
                trial);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException exception)
        {
            Log.Warning("[corner probe] Revit refused the trial corner: {Reason}", exception.Message);
            return null;
        }
    }

    /// <summary>The built mullion's footprint in the probe's own frame (corner = origin, metres): the
    /// longest loop of its lowest downward-facing face.</summary>
    private static IReadOnlyList<PointXY>? Footprint(Document doc, MullionType type)
    {
        if (new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .FirstOrDefault(wallType => wallType.Kind == WallKind.Curtain) is not { } wallType
            || new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstElementId() is not { } levelId
            || levelId == ElementId.InvalidElementId)
            return null;
        // The duplicate keeps the document's own curtain wall type unchanged; the GUID keeps the
        // name unique.
        var probeType = (WallType)wallType.Duplicate($"Lanlafen AI Corner Mullion Probe {Guid.NewGuid():N}");
        foreach (var (slot, parameter) in RevitMullionTypes.SlotParameters)
            (probeType.get_Parameter(parameter))?.Set(slot == MullionSlot.EndOne ? type.Id : ElementId.InvalidElementId);
        var corner = TrialOrigin + new XYZ(TrialLengthFeet, 0, 0);
        var wall = Wall.Create(doc, Line.CreateBound(TrialOrigin, corner),
            probeType.Id, levelId, TrialLengthFeet, 0, false, false);
        Wall.Create(doc, Line.CreateBound(corner, corner + new XYZ(0, TrialLengthFeet, 0)),
            probeType.Id, levelId, TrialLengthFeet, 0, false, false);
        // Regenerate first so the curtain grid holds its mullions before they are read.
        doc.Regenerate();
        var mullion = wall.CurtainGrid.GetMullionIds().Select(doc.GetElement)
            .OfType<Mullion>().FirstOrDefault(mullion => mullion.GetTypeId() == type.Id);
        return mullion is null ? null : BottomOutline(mullion, corner);
    }

    private static IReadOnlyList<PointXY>? BottomOutline(Mullion mullion, XYZ corner)
    {
        // A normal Z below -0.999 keeps faces within about 2.6° of straight down.
        var top = Solids(mullion.get_Geometry(new Options { ComputeReferences = false }))
            .SelectMany(solid => solid.Faces.OfType<PlanarFace>())
            .Where(face => face.FaceNormal.Z < -0.999)
            .OrderBy(face => face.Origin.Z).FirstOrDefault();
        if (top is null) return null;
        // The longest loop is kept, so inner loops are dropped.
        var loop = top.GetEdgesAsCurveLoops().OrderByDescending(loop => loop.GetExactLength()).FirstOrDefault();
        // Each curve gives only its start point, so an arc becomes one vertex.
        return loop?.Select(curve => curve.GetEndPoint(0))
            .Select(point => new PointXY(RevitLengthUnits.ToMeters(point.X - corner.X),
                RevitLengthUnits.ToMeters(point.Y - corner.Y))).ToArray();
    }

    /// <summary>
    /// Zero-volume solids are skipped; instances are searched through their instance geometry.
    /// </summary>
    private static IEnumerable<Solid> Solids(GeometryElement? geometry) => geometry is null
        ? []
        : geometry.SelectMany(item => item switch
        {
            Solid { Volume: > 0 } solid => [solid],
            GeometryInstance instance => Solids(instance.GetInstanceGeometry()),
            _ => [],
        });
}
