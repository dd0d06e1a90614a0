using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// Writes a placed family instance's point placement — location and rotation —
/// to exactly what its `designPlacement` section asks.
internal static class RevitPointPlacement
{
    /// <summary>
    /// Only these fields cause a write; any other requested field leaves the placement alone.
    /// </summary>
    private static readonly ElementField[] PlacementFields =
    {
        ElementField.Position,
        ElementField.Rotation,
    };

    /// What an instance is now — its point's coordinate and its rotation — in
    /// the authored convention, or null when the model holds no point location.
    public static PointPlacementLive Read(Autodesk.Revit.DB.FamilyInstance instance)
    {
        if (instance.Location is not LocationPoint point)
        {
            return null;
        }

        var position = point.Point;
        return new PointPlacementLive(
            RevitCreatorSupport.Meters(position.X),
            RevitCreatorSupport.Meters(position.Y),
            RevitCreatorSupport.Meters(position.Z),
            RevitFamilyPlanRotation.Read(instance));
    }

    /// Which kind an instance's category falls in.
    public static ReverseFamilyKind CategoryKindOf(Element element) =>
        RevitTrackedFieldReader.ReverseFamilyKindOf(RevitTrackedFieldReader.CategoryOf(element));

    /// Whether the instance is still of the kind the design's category fixes.
    public static bool IsKindOf(Autodesk.Revit.DB.FamilyInstance instance, ReverseFamilyKind designKind) =>
        !FamilyReversePlacement.CategoryIsFixed(designKind) || CategoryKindOf(instance) == designKind;

    /// Returns false when the instance has no point to move or Revit refused
    /// to move it; true otherwise, including the no-change answer, since an
    /// instance that is already where the design says is not an error.
    public static bool MoveTo(
        Document doc,
        Autodesk.Revit.DB.FamilyInstance instance,
        DesignPlacement design,
        IReadOnlyCollection<ElementField> fields,
        string category,
        string subject)
    {
        // Nothing placement-related was asked for, so this counts as success with no transaction.
        if (!fields.Any(field => PlacementFields.Contains(field)))
        {
            return true;
        }

        var live = Read(instance);
        if (live == null)
        {
            return RevitInPlaceWrite.Refused("the instance has no point location to move");
        }

        // The level elevation is 0 when no level is found.
        var target = PointPlacementWrite.Target(
            live,
            design,
            fields,
            CategoryKindOf(instance),
            LevelElevationMeters(doc, instance));
        var step = PointPlacementWrite.StepFrom(live, target);
        // A zero step opens no transaction.
        return (!step.Moves && !step.Turns) || Step(doc, instance, step, target, category, subject);
    }

    private static bool Step(
        Document doc,
        Autodesk.Revit.DB.FamilyInstance instance,
        PointPlacementStep step,
        PointPlacementLive target,
        string category,
        string subject)
    {
        using var transaction = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.UpdateInPlaceElement, category, subject));
        transaction.Start();
        RevitInPlaceWrite.Suppress(transaction);
        // Move runs before Turn so that Turn reads the already-moved point. The rotation axis then
        // passes through the new position, and the turn leaves that position unchanged.
        Move(doc, instance, step);
        Turn(doc, instance, step);
        // Without regenerating, the read below could still see the location from before the
        // change.
        doc.Regenerate();
        var reached = Read(instance);
        // Commit runs only after the arrival check passes or Refused answers true. When it is
        // skipped, disposing the started transaction rolls the move and turn back.
        return (reached != null && PointPlacementWrite.Reached(reached, target) ||
                RevitInPlaceWrite.Refused("the instance did not arrive at the design's point and rotation")) &&
               transaction.Commit() == TransactionStatus.Committed;
    }

    private static void Move(Document doc, Autodesk.Revit.DB.FamilyInstance instance, PointPlacementStep step)
    {
        if (step.Moves)
        {
            // The step is in meters, but Revit moves elements in internal feet.
            ElementTransformUtils.MoveElement(
                doc,
                instance.Id,
                new XYZ(
                    RevitCreatorSupport.Feet(step.DxMeters),
                    RevitCreatorSupport.Feet(step.DyMeters),
                    RevitCreatorSupport.Feet(step.DzMeters)));
        }
    }

    private static void Turn(Document doc, Autodesk.Revit.DB.FamilyInstance instance, PointPlacementStep step)
    {
        if (step.Turns && instance.Location is LocationPoint location)
        {
            var point = location.Point;
            // The vertical axis through the instance's own point turns it in plan only. A positive
            // angle is counterclockwise seen from above.
            ElementTransformUtils.RotateElement(
                doc,
                instance.Id,
                Line.CreateBound(point, point + XYZ.BasisZ),
                step.TurnRadians);
        }
    }

    /// The elevation of the instance's level, in meters, or 0 without one.
    private static double LevelElevationMeters(Document doc, Autodesk.Revit.DB.FamilyInstance instance) =>
        LevelOf(instance) is { } level
            ? RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level))
            : 0;

    /// The level an instance's family is hosted on. `instance.LevelId` is an
    /// invalid id on a family that places points elsewhere, so fall back to
    /// the instance's host, then to its level parameter.
    internal static Level LevelOf(Autodesk.Revit.DB.FamilyInstance instance) =>
        instance.Document.GetElement(instance.LevelId) as Level ??
        instance.Host as Level ??
        (instance.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM) is { StorageType: StorageType.ElementId } parameter
            ? instance.Document.GetElement(parameter.AsElementId()) as Level
            : null);
}
