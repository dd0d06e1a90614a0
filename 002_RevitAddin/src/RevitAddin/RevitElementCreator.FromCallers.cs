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

    /// <summary>
    /// Whether the rebuilt element still stands as created (same id and unique id), holds what the
    /// original's preservation requires, carries the carried-over values and, for a family with
    /// read-only values, carries them.
    /// </summary>
    private static bool RebuildStillPreserved(Document document, ReplacementResult built, CarryOverParams? carryOver,
        Func<Element, bool> preserves, RevitReadOnlyFamilyValues? requiredValues)
        => document.GetElement(new ElementId(built.Creation.ElementId)) is { } rebuilt
            && rebuilt.UniqueId == built.Creation.UniqueId
            && preserves(rebuilt)
            && (carryOver is null || RevitCarryOver.MatchesAll(rebuilt, carryOver.Values))
            && (requiredValues is null || requiredValues.Matches(rebuilt));

    /// <summary>The refusal for a rebuild that does not preserve what it must, or null when it does.</summary>
    private static ReplacementResult? RebuildRefusal(Document document, ReplacementResult built, CarryOverParams? carryOver,
        Func<Element, bool> preserves, RevitReadOnlyFamilyValues? requiredValues)
        => RebuildStillPreserved(document, built, carryOver, preserves, requiredValues)
            ? null
            : ReplacementResult.Refused(ReplaceRefusal.Preservation);

    private sealed partial class CreateAttempt
    {
        /// <summary>One attempt at the create, under the create's context and, for a wall, its inline identity.</summary>
        public CreateResult AttemptCore(IElementCommand command, WallIdentityAttempt? identity)
            => Creator.CreateGuarded(command, Context, identity);

        /// <summary>
        /// A wall Revit could not build joined to the walls it meets is built again on the design's
        /// line with both ends held square, and reported so; otherwise the first result stands.
        /// </summary>
        public CreateResult QualifyJoinHeldSquare(CreateWallCommand wall, CreateResult result)
        {
            var sink = Creator._inapplicableIntents;
            var scope = Rollbacks as StepRollbackJournal.Scope;
            var retry = WallJoinHeldSquare.Retry(
                wall,
                sink.ReportsSince(FirstAttempt),
                scope?.FailureIds ?? new HashSet<Guid>(),
                JoinsKeptMoving);
            if (retry is null)
                return result;
            var squared = AttemptCore(retry, null);
            if (squared.Status != CreateStatus.Applied)
                return result;
            sink.Report(WallJoinHeldSquare.Finding(wall.SourceName, SettleReason ?? scope?.Reason() ?? string.Empty));
            return squared;
        }
    }
}
