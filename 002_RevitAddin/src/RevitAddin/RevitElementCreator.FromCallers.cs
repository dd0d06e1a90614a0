using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Members of the element creator that its other pieces call and the first commit lacks, written
/// from those calls: the guarded update arm, the replaced original's delete, and the reviewed pipe
/// end adapters over the MEP join helpers.
/// </summary>
public sealed partial class RevitElementCreator
{
    /// <summary>
    /// The update behind <see cref="Update"/>: the kind's creator writes the fields the context
    /// authorizes. No document holds the update; a vanished element reports missing.
    /// </summary>
    private UpdateResult UpdateGuarded(long elementId, IElementCommand target, UpdateContext context)
    {
        if (_activeDocument is not { } document)
            return UpdateOutcome.GeometryHeldFor;
        if (document.GetElement(new ElementId(elementId)) is null)
            return UpdateOutcome.ElementMissing;
        return UpdateCore(elementId, target, context, NativeUpdateFields.Authorized(context, target));
    }

    /// <summary>The replaced original's delete: guarded, as a replacement, within its proven closure.</summary>
    private DeleteOutcome DeleteOriginal(long elementId, IElementCommand target, IReadOnlySet<long> closure,
        RevitReadOnlyFamilyValues? requiredValues)
        => DeleteGuarded(elementId, target.SourceName, true, closure, requiredValues);

    /// <summary>The pipe a reviewed end names in the active document, or null when it does not resolve.</summary>
    private Pipe OwnedPipe(Document doc, ReviewedPipeEnd end)
    {
        var open = new OpenTransaction { doc = doc };
        return ResolvePipe(end, ref open);
    }

    /// <summary>True when the pipe is this pass's own and its reviewed end's peer may be written.</summary>
    private bool ReviewedEndMatches(Pipe pipe, ReviewedPipeEnd end)
    {
        var open = new OpenTransaction { doc = pipe.Document };
        return MayJoin(pipe, end, ref open);
    }

    /// <summary>The watch-state of the routed end of the pipe, observed before the join.</summary>
    private PipeEndState EndState(Pipe pipe, int end)
    {
        var open = new OpenTransaction { doc = pipe.Document };
        return CapturePipeEnd(pipe, end, ref open);
    }

    /// <summary>The straight reference line of a wall's location, or null for a wall without one.</summary>
    private static Line? ReferenceLine(Element wall)
        => (wall.Location as LocationCurve)?.Curve as Line;

    /// <summary>
    /// A standing wall's reach box in metres: its reference line widened by its thickness plus one
    /// foot, between the bottom and top of its bounds. A wall without a straight line has no box.
    /// </summary>
    private static WallBox? WallBoxOf(Element wall, Line? line, double widthFeet)
    {
        if (line is null || wall.get_BoundingBox(null) is not { } bounds)
            return null;
        var past = RevitLengthUnits.ToMeters(widthFeet) + 0.3048;
        var (start, end) = (line.GetEndPoint(0), line.GetEndPoint(1));
        return new WallBox(
            RevitLengthUnits.ToMeters(Math.Min(start.X, end.X)) - past, RevitLengthUnits.ToMeters(Math.Min(start.Y, end.Y)) - past,
            RevitLengthUnits.ToMeters(bounds.Min.Z),
            RevitLengthUnits.ToMeters(Math.Max(start.X, end.X)) + past, RevitLengthUnits.ToMeters(Math.Max(start.Y, end.Y)) + past,
            RevitLengthUnits.ToMeters(bounds.Max.Z));
    }
}
