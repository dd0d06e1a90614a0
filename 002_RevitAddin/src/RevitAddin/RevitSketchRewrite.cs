/*
 * Finds the sketch behind a host, reads its profile as loops of curve start points, and reshapes a
 * single straight-edged boundary in place. Rewrite starts a sketch edit scope, reads the sketch
 * and its plane only after that, builds the new loop at the plane's height, draws it in a nested
 * transaction, and commits the scope only after that transaction commits. DrawBoundary moves the
 * existing model curves rather than replacing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitSketchRewrite
{
    /// <summary>
    /// Floors and ceilings give their sketch id directly; other hosts fall back to the first
    /// dependent Sketch, and with none found the result is null.
    /// </summary>
    internal static Sketch? SketchOf(Element host)
    {
        var sketchId = host switch
        {
            Floor floor => floor.SketchId,
            Ceiling ceiling => ceiling.SketchId,
            _ => host.GetDependentElements(new ElementClassFilter(typeof(Sketch))).FirstOrDefault() ?? ElementId.InvalidElementId,
        };
        return host.Document.GetElement(sketchId) as Sketch;
    }

    /// <summary>
    /// Each loop keeps only the start point of each curve, so a closed square of four lines gives
    /// its four corners; loops with no curves are dropped.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<XYZ>> ReadProfileLoops(Sketch sketch) =>
        sketch.Profile
        .Cast<CurveArray>()
        .Select(array => array.Cast<Curve>().Select(curve => curve.GetEndPoint(0)).ToList())
        .Where(loop => loop.Count > 0)
        .ToList();

    /// <summary>
    /// Null unless there is exactly one non-empty loop; a null sketch reads as zero loops and also
    /// gives null.
    /// </summary>
    internal static IReadOnlyList<PointXYZ>? ReadSingleLoop(Sketch? sketch)
    {
        var loops = sketch is not null ? ReadProfileLoops(sketch) : Array.Empty<IReadOnlyList<XYZ>>();
        return loops.Count != 1
            ? null
            : loops[0].Select(point => new PointXYZ(point.X, point.Y, point.Z)).ToList();
    }

    /// <summary>
    /// False for a null sketch, or when any curve in any loop is not a Line.
    /// </summary>
    internal static bool IsStraight(Sketch? sketch) =>
        sketch is not null
        && sketch.Profile.Cast<CurveArray>().SelectMany(array => array.Cast<Curve>())
            .All(curve => curve is Line);

    internal static bool IsEditable(Document doc, Sketch? sketch) =>
        sketch is not null && RevitDocumentWriteGuard.IsSketchEditingSupported(doc, sketch.Id);

    internal static void Rewrite(Document doc, ElementId sketchId, Func<double, CurveLoop?> loopAtZ,
        string category, string subject)
    {
        using var scope = RevitDocumentWriteGuard.NewSketchEditScope(
            doc, FennoRaTransactionName.For(TransactionOp.Reshape, category, subject));
        scope.Start(sketchId);
        // Host-owned sketches are locked while their host is open for editing. Read native
        // topology only inside this successfully-activated edit scope.
        var sketch = doc.GetElement(sketchId) as Sketch
            ?? throw new InvalidOperationException($"sketch {sketchId.Value} is gone inside its edit scope");
        var plane = sketch.SketchPlane ?? throw new InvalidOperationException($"sketch {sketchId.Value} has no SketchPlane");
        // The caller builds the loop at the Z of the sketch plane's origin; a null loop aborts
        // before anything is written.
        var loop = loopAtZ(plane.GetPlane().Origin.Z)
            ?? throw new InvalidOperationException($"sketch {sketchId.Value}: the new boundary is degenerate on its plane");
        using (var tx = RevitDocumentWriteGuard.NewTransaction(
                   doc, FennoRaTransactionName.For(TransactionOp.Reshape, category, subject)))
        {
            tx.Start();
            RevitInPlaceWrite.Suppress(tx);
            DrawBoundary(doc, sketch, loop);
            // An uncommitted status throws here, before CommitOwnEditScope, so the edit scope is
            // not committed over a failed rewrite.
            var status = tx.Commit();
            if (status != TransactionStatus.Committed)
                throw new InvalidOperationException($"sketch {sketchId.Value} rewrite not committed (status={status})");
        }
        RevitDocumentWriteGuard.CommitOwnEditScope(scope, new RevitCreatorSupport.SuppressApplyFailures(null));
    }

    private static void DrawBoundary(Document doc, Sketch sketch, CurveLoop loop)
    {
        var oldCurves = sketch.Profile.Cast<CurveArray>()
            .SelectMany(array => array.Cast<Curve>())
            .ToArray();
        var newCurves = loop.ToArray();
        // Only a single loop of lines replaced by lines is handled. SketchTargets pairs old start
        // points with new ones, and targets[i] is the new segment for old curve i; a null plan is
        // treated as a topology change and throws.
        if (sketch.Profile.Size != 1 || oldCurves.Any(curve => curve is not Line) || newCurves.Any(curve => curve is not Line))
            throw new InvalidOperationException("The sketch's native references cannot be preserved for this curve topology.");
        var targets = NativePreservationPlan.SketchTargets(
            oldCurves.Select(curve => RevitCreatorSupport.ToPointXYZ(curve.GetEndPoint(0))).ToArray(),
            newCurves.Select(curve => RevitCreatorSupport.ToPointXYZ(curve.GetEndPoint(0))).ToArray());
        if (targets is null)
            throw new InvalidOperationException("Changing sketch topology would replace native edge identities.");
        var sketchElements = sketch.GetAllElements().ToHashSet();
        var edited = new HashSet<ElementId>();
        for (var i = 0; i < oldCurves.Length; i++)
        {
            // Each old curve must resolve through its Reference to a ModelCurve of this sketch not
            // already edited; a missing, foreign or repeated curve throws.
            if (oldCurves[i].Reference is not { } reference
                || doc.GetElement(reference) is not ModelCurve modelCurve
                || !sketchElements.Contains(modelCurve.Id)
                || !edited.Add(modelCurve.Id))
                throw new InvalidOperationException("The sketch boundary has an unresolved native edge identity.");
            var target = targets[i];
            // Setting GeometryCurve reshapes the existing model curve, so the element itself is
            // kept rather than recreated.
            modelCurve.GeometryCurve = Line.CreateBound(
                new XYZ(target.Start.X, target.Start.Y, target.Start.Z),
                new XYZ(target.End.X, target.End.Y, target.End.Z));
        }
    }

}
