using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Tests.Forward;
using Xunit;

namespace RevitAddin.Tests.Native;

/// <summary>
/// Native preservation on the stand-in: the authored state of what the add-in built is read before
/// an apply writes, a change the user made in Revit shows against it, and the add-in's own write,
/// once retaken, does not.
/// </summary>
public sealed class NativePreservationTests
{
    /// <summary>
    /// Discards every log event, so the creators under test write nowhere.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;

    /// <summary>
    /// Wall ids are returned as raw long values, because that is how the creators and the
    /// preservation API take them.
    /// </summary>
    private static (Document Document, long First, long Second) TwoWalls()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        var walls = new RevitWallCreator(Log);
        walls.SetActiveDocument(document);
        using var operation = new ForwardOperation(document);
        // The null-forgiving Value assumes CreateWall succeeded; a null result fails the test
        // here.
        long first = walls.CreateWall(Wall("wall-1", 0, 0, 6, 0))!.Value;
        long second = walls.CreateWall(Wall("wall-2", 0, 4, 6, 4))!.Value;
        // Both walls have to be committed through Keep before any readings are taken, so the
        // add-in's creation counts as the authored state.
        Assert.Equal(TransactionStatus.Committed, operation.Keep(document, [first, second]));
        return (document, first, second);
    }

    /// <summary>
    /// Gives a wall 6 m long, 3 m high and 0.2 m thick; the two walls from TwoWalls lie 4 m apart
    /// in Y.
    /// </summary>
    private static CreateWallCommand Wall(string name, double x0, double y0, double x1, double y1) =>
        new(name, x0, y0, x1, y1, BaseElevationMeters: 0, HeightMeters: 3, ThicknessMeters: 0.2,
            IsExternal: true, Function: "exterior", TypeName: RevitName.Empty);

    /// <summary>The user's own edit: a transaction of theirs, not one the add-in opened.</summary>
    private static void UserComments(Document document, long id, string text)
    {
        // A separate transaction, so the edit is seen as the user's change and not as part of a
        // ForwardOperation.
        using var transaction = new Transaction(document, "User edit");
        transaction.Start();
        document.GetElement(new ElementId(id))!.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)!.Set(text);
        Assert.Equal(TransactionStatus.Committed, transaction.Commit());
    }

    [Fact]
    public void A_wall_the_user_edited_in_Revit_reads_as_changed_and_the_untouched_one_as_before()
    {
        var (document, edited, untouched) = TwoWalls();
        var readings = RevitAuthoredStateReadings.Take(document);
        // An empty Unread shows that every element in the snapshot could be read.
        Assert.Empty(readings.Unread);

        // The edit comes after Take, so this wall's current state no longer matches its snapshot.
        UserComments(document, edited, "checked by the architect");

        // The predicate returns true for an element that still reads as it did when the snapshot
        // was taken.
        var readsAsBefore = readings.Comparison();
        Assert.False(readsAsBefore(document.GetElement(new ElementId(edited))!));
        Assert.True(readsAsBefore(document.GetElement(new ElementId(untouched))!));
        Assert.Contains("authored state changed at", readings.Explain(document.GetElement(new ElementId(edited))!));
    }

    [Fact]
    public void The_addins_own_committed_write_is_retaken_and_a_rollback_to_the_mark_brings_the_old_reading_back()
    {
        var (document, written, _) = TwoWalls();
        var readings = RevitAuthoredStateReadings.Take(document);
        // The mark is taken before the retake, so rolling back to it restores the readings as they
        // were at Take.
        var mark = readings.Mark;

        UserComments(document, written, "written by the apply");
        // Retaking the id records the comment as authored state, so the wall then reads as before.
        readings.Retake([written]);
        Assert.True(readings.Comparison()(document.GetElement(new ElementId(written))!));

        // After the rollback the wall's reading again predates the comment, so the unchanged
        // comment makes it read as changed.
        readings.RollBackTo(mark);
        Assert.False(readings.Comparison()(document.GetElement(new ElementId(written))!));
    }

    [Fact]
    public void A_deletion_the_pass_did_not_record_and_that_was_not_collectable_at_entry_is_Revits_own()
    {
        var (document, standing, _) = TwoWalls();
        var preservation = new RevitNativePreservation(document, allowMutation: true);
        const long notCollectedAtEntry = 987654;

        // The empty first list means the pass recorded no deletions. The standing wall is refused,
        // and the id absent from the document is not.
        var refused = preservation.RecordRevitsOwnDeletions([], [standing, notCollectedAtEntry]);

        Assert.Equal([standing], refused);
    }

    [Fact]
    public void Without_a_pass_entry_census_no_deletion_is_taken_as_Revits_own()
    {
        var (document, standing, _) = TwoWalls();
        var preservation = new RevitNativePreservation(document);

        // With only the constructor differing from the previous test, neither id is accepted as
        // Revit's own.
        Assert.Equal([standing, 987654L], preservation.RecordRevitsOwnDeletions([], [987654L, standing]));
    }

    [Fact]
    public void A_schedule_placement_whose_schedule_will_not_read_leaves_the_next_drawing_free_to_run()
    {
        var (document, _, _) = TwoWalls();
        ViewSchedule schedule;
        using (var transaction = new Transaction(document, "User schedule"))
        {
            transaction.Start();
            schedule = ViewSchedule.CreateSchedule(document, new ElementId(BuiltInCategory.OST_Walls));
            // Gives the schedule a field that cannot be read, so the placement that needs the
            // schedule fails.
            schedule.Set("Fields", new[] { "unreadable" });
            transaction.Commit();
        }
        var preservation = new RevitNativePreservation(document, false);
        var publication = new NativeDrawingPublication("project-1", "main", "base-1", "operation-1", 3);
        // Builds requests for the same schedule, sheet and point that differ only in their kind.
        NativeDrawingRequest Placement(string kind) => new(publication, new NativeDrawingSpec("schedule-1", "listing", kind)
        {
            ViewUniqueId = schedule.UniqueId, SheetUniqueId = "sheet-1", Point = new DrawingPoint2(0.1, 0.1),
        });
        NativeDrawingResult Refuse() => NativeDrawingResult.Refused("nothing drawn", Placement("viewport").Drawing);

        Assert.Throws<FormatException>(() => preservation.ExecuteDrawing(Placement("schedule_placement"), Refuse));

        // This call has to return rather than throw, which shows the earlier failure left nothing
        // blocking later drawings; only its status is checked.
        Assert.NotEqual("created", preservation.ExecuteDrawing(Placement("viewport"), Refuse).Status);
    }

    [Fact]
    public void A_part_whose_only_extra_value_is_a_read_only_computed_one_does_not_block_replacement()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        var floors = new RevitFloorCreator(Log);
        floors.SetActiveDocument(document);
        long id;
        using (var operation = new ForwardOperation(document))
        {
            id = floors.CreateFloor(new CreateFloorCommand("floor-1",
                [new PointXY(0, 0), new PointXY(6, 0), new PointXY(6, 4), new PointXY(0, 4)],
                levelElevationMeters: 0, thicknessMeters: 0.15))!.Value;
            Assert.Equal(TransactionStatus.Committed, operation.Keep(document, [id]));
        }
        var floor = document.GetElement(new ElementId(id))!;
        // The floor's parts as a replacement takes them; its sketch carries a value a formula computes.
        var closure = RevitReplacementProtection.DeletionClosure(document, floor);
        var sketch = document.GetElement(((Floor)floor).SketchId)!;
        Assert.Contains(sketch.Id.Value, closure);
        using (var transaction = new Transaction(document, "Family formula"))
        {
            transaction.Start();
            // Declared read-only with a value of 24.0, standing in for a value a family formula
            // computes.
            sketch.DeclareParameter("Computed area", StorageType.Double, 24.0, readOnly: true);
            transaction.Commit();
        }

        // The floor is both owned and being replaced, so only the sketch's extra value could give
        // grounds to refuse.
        var state = new RevitReplacementProtection(document).StateOf(floor, closure, owned: true, replaced: true);

        Assert.Equal(ReplacementRefusal.None, NativePreservationPlan.Refusal(state));
    }

    private static XYZ Start(Document document, long id) =>
        ((LocationCurve)document.GetElement(new ElementId(id))!.Location).Curve.GetEndPoint(0);

    [Fact]
    public void An_apply_moves_walls_under_native_preservation_and_the_move_is_delivered()
    {
        var (document, first, second) = TwoWalls();
        var creator = new RevitElementCreator(Log);
        creator.SetActiveDocument(document);
        var before = Start(document, second);

        // Applied is what the coordinator's rigid group move takes as landed.
        Assert.Equal(UpdateOutcome.Applied, creator.MoveElements([first, second], 1, 0));

        // The move of 1 m along X lands in feet: 1 / 0.3048 ≈ 3.2808 ft added to the wall's start
        // point.
        Assert.True(Start(document, second).IsAlmostEqualTo(before + new XYZ(1 / 0.3048, 0, 0)));
    }

    [Fact]
    public void A_wall_the_user_pinned_in_Revit_holds_the_apply_move_and_nothing_moves()
    {
        var (document, first, second) = TwoWalls();
        using (var transaction = new Transaction(document, "User pins"))
        {
            transaction.Start();
            // The pin is set in a user transaction, so it counts as the user's choice.
            document.GetElement(new ElementId(second))!.Pinned = true;
            transaction.Commit();
        }
        var creator = new RevitElementCreator(Log);
        creator.SetActiveDocument(document);
        var before = Start(document, first);

        Assert.Equal(UpdateOutcome.GeometryHeldFor, creator.MoveElements([first, second], 1, 0));

        // The unpinned first wall also stays put, so the whole group is held rather than just the
        // pinned wall.
        Assert.True(Start(document, first).IsAlmostEqualTo(before));
    }
}
