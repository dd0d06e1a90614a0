using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Loader;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using DeclaredRemovals = RevitAddin.Core.Wire.DeclaredRemovals;
using RemovedEntity = RevitAddin.Core.Wire.RemovedEntity;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// From the running payload: the applier App builds at Start takes a design as the pane hands it
/// one (OnModelChanged, after the event stream's model read) and writes it into the bound document on
/// Revit's turn; a person's edit of what it built reaches the service, and a Stop mid-pass and a
/// resume leave it applying.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class ForwardApplyFromAppTests : AppWithServiceTests
{
    /// <summary>
    /// Builds a WallInstance entity by replacing the @ placeholders in a JSON template. For
    /// example, Wall("w1", 0, 0, 6, 0) yields a 3 m high wall on Level 1 from (0,0) to (6,0) of
    /// type "Generic 200", 0.2 wide.
    /// </summary>
    private static WireEntity Wall(string name, double x0, double y0, double x1, double y1, string type = "Generic 200", double width = 0.2) =>
        Entity("WallInstance", name, """{"name":"@n","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":@x0,"y":@y0},"end":{"x":@x1,"y":@y1}},"family_type":{"name":"@t","width":{"value":@w}}}"""
            .Replace("@n", name).Replace("@L", L0).Replace("@x0", $"{x0}").Replace("@y0", $"{y0}").Replace("@x1", $"{x1}").Replace("@y1", $"{y1}").Replace("@t", type).Replace("@w", $"{width}"));

    [Fact]
    public void A_design_handed_to_the_apps_applier_is_built_in_the_bound_document()
    {
        var document = Attached();
        var design = new ModelSnapshot
        {
            ProjectId = "project-1",
            BaseHash = "h1",
            Entities =
            [
                Entity("Level", "Level 1", L0),
                Entity("WallInstance", "w1", """{"name":"w1","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":0},"end":{"x":6,"y":0}}}""".Replace("@L", L0)),
            ],
        };

        Apply(document, design, () => App.Coordinator!.TryGetBoundElementId("w1") is not null);

        var wall = Assert.IsType<Wall>(document.GetElement(new ElementId(App.Coordinator!.TryGetBoundElementId("w1")!.Value)));
        // The design's 6 m end lies at 6 / 0.3048 ≈ 19.685 ft along X, compared to six decimal
        // places.
        Assert.Equal(6 / 0.3048, ((Line)((LocationCurve)wall.Location).Curve).GetEndPoint(1).X, 6);
    }

    /// <summary>
    /// Level 1 always comes first, followed by the given walls in order, under project "project-1".
    /// </summary>
    private static ModelSnapshot Design(string hash, params WireEntity[] walls) =>
        new() { ProjectId = "project-1", BaseHash = hash, Entities = [Entity("Level", "Level 1", L0), .. walls] };

    /// <summary>A freshly bound document with the design's wall w1 from (0,0) to (6,0) m built in it.</summary>
    private (Document Document, Wall Wall) Built()
    {
        var document = Attached();
        Apply(document, Design("h1", Wall("w1", 0, 0, 6, 0)), () => App.Coordinator!.TryGetBoundElementId("w1") is not null);
        return (document, Assert.IsType<Wall>(document.GetElement(new ElementId(App.Coordinator!.TryGetBoundElementId("w1")!.Value))));
    }

    [Fact]
    public void A_persons_move_of_a_wall_the_design_built_reaches_the_service_as_an_event()
    {
        var (document, wall) = Built();

        using (var transaction = new Transaction(document, "Move wall"))
        {
            transaction.Start();
            ElementTransformUtils.MoveElement(document, wall.Id, new XYZ(0, 5, 0));
            transaction.Commit();
        }
        // The document's write guard counts the person's commit as a change since the design's checkpoint.
        Assert.Contains(wall.Id.Value, RevitDocumentWriteGuard.ChangedSinceCheckpoint(document)!);
        // Turns the host idle up to 20 times, stopping as soon as the reverse listener no longer
        // holds captured human edits.
        for (var turn = 0; turn < 20 && App.CurrentReverseListener!.HasCapturedHumanEdits; turn++) HostGoesIdle();

        // 5 feet across: the line the service is sent runs 1.524 m off where the design put it.
        JsonNode? moved = null;
        for (var wait = 0; wait < 100 && moved is null; wait++, Thread.Sleep(50))
            moved = _service.Sessions.EventsOf(_service.SessionId)
                .Select(stored => JsonNode.Parse(stored.Json)!)
                .Where(stored => (string?)stored["type"] == "HumanEditBatch" && (string?)stored["actor"] == "user")
                .SelectMany(batch => batch["payload"]!["items"]!.AsArray())
                .SelectMany(item => item!["overrides"]?.AsArray() ?? [])
                .FirstOrDefault(value => (string?)value!["field"] == "location_line");
        // On failure, the last 20 log lines become the assertion message.
        Assert.True(moved is not null, string.Join("\n", _session.LogLines.Lines.TakeLast(20)));
        Assert.Equal(1.524, (double)moved!["value"]!["start"]!["y"]!, 3);
    }

    [Fact]
    public void A_design_applies_after_Stop_mid_pass_and_resume()
    {
        var (document, _) = Built();
        // The person presses Stop (and confirms) while the pass writes design 2: after its first write.
        var stopped = false;
        // Runs on every document change. Only the first change made by a transaction named with
        // the "Lanlafen AI" prefix calls HardStop. The stopped flag keeps later changes, including
        // the rollback's, from stopping again.
        EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> stopMidPass = (_, e) =>
        {
            if (stopped || !e.GetTransactionNames().Any(name => name.StartsWith("Lanlafen AI", StringComparison.Ordinal))) return;
            stopped = true;
            App.HardStop();
        };
        _session.Ui.Application.DocumentChanged += stopMidPass;
        var design2 = Design("h2", Wall("w1", 0, 0, 6, 0), Wall("w2", 0, 4, 6, 4));
        Apply(document, design2, () => stopped);
        _session.Ui.Application.DocumentChanged -= stopMidPass;
        for (var turn = 0; turn < 5; turn++) HostGoesIdle();
        // Only w1 remains after the Stop, so the write of design 2's w2 did not survive the
        // rollback.
        Assert.Single(new FilteredElementCollector(document).OfClass(typeof(Wall)));

        // Stop on a stopped guard resumes (Apply Changes). The stopped pass's rollback changed the
        // document's history, so its reconcile holds on the saved checkpoint until the person accepts
        // the model as it is now: the pane is told it may (the hold it reports), the page's
        // accept_saved_changes asks it, then design 2 lands.
        NativeOperationHoldNotice? offered = null;
        // Keeps the first notice that offers to accept saved changes; any other notice leaves
        // offered unchanged.
        App.ReportNativeOperationHold = (_, notice) => offered = notice is { CanAcceptSavedChanges: true } ? notice : offered;
        _session.Press(RibbonButton.Terminate);
        // Design 2 is handed over again, because the stopped pass never completed it.
        App.ForwardApplier!.OnModelChanged(design2);
        for (var turn = 0; turn < 20 && offered is null; turn++) HostGoesIdle();
        Assert.NotNull(offered);
        // Accepting the model as it is now releases the checkpoint hold. The pending forward apply
        // is then requested so the pass runs again, and Apply waits until w2 is bound to an actual
        // Wall.
        App.CurrentReverseListener!.RequestAcceptSavedChanges(document);
        App.RequestForwardApplyIfPending?.Invoke();
        Apply(document, design2, () => App.Coordinator!.TryGetBoundElementId("w2") is long id && document.GetElement(new ElementId(id)) is Wall);
        App.ReportNativeOperationHold = null;
    }

    [Fact]
    public void A_design_with_a_door_and_a_window_in_its_walls_applies_whole()
    {
        var document = Attached();
        var design = new ModelSnapshot
        {
            ProjectId = "project-1",
            BaseHash = "h1",
            Entities =
            [
                Entity("Level", "Level 1", L0), Wall("w1", 0, 0, 8, 0), Wall("w2", 8, 0, 8, 6),
                Entity("DoorInstance", "d1", """{"name":"d1","host_id":"w1","level":@L,"origin":{"x":2,"y":0},"family_type":{"name":"D1","family":"Single","type_name":"0915 x 2134","width":{"value":0.915},"height":{"value":2.134}}}""".Replace("@L", L0)),
                Entity("WindowInstance", "win1", """{"name":"win1","host_id":"w2","level":@L,"origin":{"x":8,"y":3},"sill_height":{"value":0.9},"family_type":{"name":"W1","family":"Fixed","type_name":"0915 x 1220","width":{"value":0.915},"height":{"value":1.22}}}""".Replace("@L", L0)),
            ],
        };

        // Waits until nothing is pending and the window is bound, so the door, the window and both
        // walls have all been placed.
        Apply(document, design, () => App.Coordinator!.PendingCount() == 0 && App.Coordinator.TryGetBoundElementId("win1") is not null);

        long Bound(string name) => App.Coordinator!.TryGetBoundElementId(name)!.Value;
        var door = Assert.IsType<FamilyInstance>(document.GetElement(new ElementId(Bound("d1"))));
        var window = Assert.IsType<FamilyInstance>(document.GetElement(new ElementId(Bound("win1"))));
        // Each opening's host must be the wall the coordinator bound for its host_id, w1 for the
        // door and w2 for the window.
        Assert.Equal(Bound("w1"), door.Host.Id.Value);
        Assert.Equal(Bound("w2"), window.Host.Id.Value);
        Assert.Equal(2, new FilteredElementCollector(document).OfClass(typeof(Wall)).GetElementCount());
    }

    [Fact]
    public void A_door_the_next_design_moves_along_its_wall_moves_in_the_document()
    {
        var document = Attached();
        // Only the door's origin x changes between the two designs; its type, host and level stay
        // the same.
        WireEntity Door(double x) => Entity("DoorInstance", "d1", """{"name":"d1","host_id":"w1","level":@L,"origin":{"x":@x,"y":0},"family_type":{"name":"D1","family":"Single","type_name":"0915 x 2134","width":{"value":0.915},"height":{"value":2.134}}}""".Replace("@L", L0).Replace("@x", $"{x}"));
        Apply(document, Design("h1", Wall("w1", 0, 0, 8, 0), Door(2)), () => App.Coordinator!.PendingCount() == 0 && App.Coordinator.TryGetBoundElementId("d1") is not null);
        var door = (FamilyInstance)document.GetElement(new ElementId(App.Coordinator!.TryGetBoundElementId("d1")!.Value))!;
        // The door's 2 m origin lies at 2 / 0.3048 ft along X.
        Assert.Equal(2 / 0.3048, ((LocationPoint)door.Location).Point.X, 6);

        // The condition reads the door element fetched after the first design. It is met only if
        // that same element moves to 5 m, within 1e-6 ft.
        Apply(document, Design("h2", Wall("w1", 0, 0, 8, 0), Door(5)), () => Math.Abs(((LocationPoint)door.Location).Point.X - 5 / 0.3048) < 1e-6);
    }

    [Fact]
    public void A_door_placed_with_a_substitute_takes_its_authored_type_once_a_person_loads_that_type()
    {
        var document = Attached();
        var design = Design("h1", Wall("w1", 0, 0, 8, 0),
            Entity("DoorInstance", "d1", """{"name":"d1","host_id":"w1","level":@L,"origin":{"x":2,"y":0},"family_type":{"name":"D1","family":"Single","type_name":"0915 x 2134","width":{"value":0.915},"height":{"value":2.134}}}""".Replace("@L", L0)));
        Apply(document, design, () => App.Coordinator!.PendingCount() == 0 && App.Coordinator.TryGetBoundElementId("d1") is not null);
        var door = (FamilyInstance)document.GetElement(new ElementId(App.Coordinator!.TryGetBoundElementId("d1")!.Value))!;
        // The authored family "Single" is not in the document yet, so the door was placed with
        // "M_Single-Flush" in its place.
        Assert.Equal("M_Single-Flush", door.Symbol.Family.Name);

        // The pane's connect hands the library sweep the session; then a person loads the authored type.
        App.FamilyLibrarySweep!.SetSession(_service.SessionId, _service.SessionToken);
        using (var transaction = new Transaction(document, "Load Family"))
        {
            transaction.Start();
            // The person's load creates the authored family "Single" with the type "0915 x 2134"
            // named in the design's family_type.
            FamilySymbol.Make(document, Family.Make(document, "Single", BuiltInCategory.OST_Doors, FamilyPlacementType.OneLevelBasedHosted), "0915 x 2134", 3.0, 0.5, 7.0);
            transaction.Commit();
        }
        // Polls up to 100 idle turns, 50 ms apart, until the already placed door reports the
        // authored family.
        for (var turn = 0; turn < 100 && door.Symbol.Family.Name != "Single"; turn++, Thread.Sleep(50)) HostGoesIdle();

        Assert.True(door.Symbol.Family.Name == "Single", string.Join("\n", _session.LogLines.Lines.TakeLast(30)));
        Assert.Equal("0915 x 2134", door.Symbol.Name);
    }

    [Fact]
    public void A_column_deferred_for_want_of_a_family_is_placed_once_a_person_loads_one()
    {
        var document = Attached();
        // A second level at a 3.2 m elevation, which the column's top_level refers to.
        const string L1 = """{"name":"Level 2","elevation":{"value":3.2},"fennora_element_uid":"level-2"}""";
        var design = Design("h1", Entity("Level", "Level 2", L1),
            Entity("ColumnInstance", "c1", """{"name":"c1","base_level":@L,"top_level":@T,"location":{"x":4,"y":3},"cross_section_width":0.3,"cross_section_depth":0.3}""".Replace("@L", L0).Replace("@T", L1)));
        // Waits on the log rather than on a binding: the column is deferred, so c1 stays unbound
        // until a family exists.
        Apply(document, design, () => _session.LogLines.Lines.Any(line => line.Contains("no column family")));
        Assert.Null(App.Coordinator!.TryGetBoundElementId("c1"));

        // The pane's connect hands the library sweep the session; then a person loads a column family.
        App.FamilyLibrarySweep!.SetSession(_service.SessionId, _service.SessionToken);
        using (var transaction = new Transaction(document, "Load Family"))
        {
            transaction.Start();
            FamilySymbol.Make(document, Family.Make(document, "M_Concrete-Rectangular-Column", BuiltInCategory.OST_StructuralColumns, FamilyPlacementType.OneLevelBased), "300 x 300mm", 1.0, 1.0, 10.0);
            transaction.Commit();
        }
        // Polls up to 100 idle turns, 50 ms apart, until loading the column family lets c1 be
        // placed and bound.
        for (var turn = 0; turn < 100 && App.Coordinator.TryGetBoundElementId("c1") is null; turn++, Thread.Sleep(50)) HostGoesIdle();

        Assert.True(App.Coordinator.TryGetBoundElementId("c1") is not null, string.Join("\n", _session.LogLines.Lines.TakeLast(30)));
    }

    [Fact]
    public void A_second_design_moves_a_wall_retypes_another_and_removes_the_floor_it_declares_removed()
    {
        var document = Attached();
        const string F1 = """{"name":"f1","level":@L,"boundary":{"vertices":[{"x":0,"y":0},{"x":8,"y":0},{"x":8,"y":6},{"x":0,"y":6}]},"family_type":{"name":"Floor 150","thickness":{"value":0.15}}}""";
        const string D1 = """{"name":"d1","host_id":"w2","level":@L,"origin":{"x":8,"y":3},"family_type":{"name":"D1","family":"Single","type_name":"0915 x 2134","width":{"value":0.915},"height":{"value":2.134}}}""";
        // The first design carries branch "main" and content revision 1. The second design's
        // removals name the same project, branch and revision 2.
        var first = new ModelSnapshot
        {
            ProjectId = "project-1", BranchId = "main", BaseHash = "h1", ContentRevision = 1,
            Entities = [Entity("Level", "Level 1", L0), Wall("w2", 8, 0, 8, 6), Wall("w3", 8, 6, 0, 6), Entity("FloorInstance", "f1", F1.Replace("@L", L0)), Entity("DoorInstance", "d1", D1.Replace("@L", L0))],
        };
        Apply(document, first, () => App.Coordinator!.PendingCount() == 0 && App.Coordinator.TryGetBoundElementId("d1") is not null);
        long f1 = App.Coordinator!.TryGetBoundElementId("f1")!.Value;
        // The copy keeps the project and branch. In it, w2 is retyped to "Generic 300" (0.3 wide),
        // w3 moves from y=6 to y=7, f1 is declared removed, and d1 is left out without being
        // declared removed.
        var second = first with
        {
            BaseHash = "h2", ContentRevision = 2,
            Entities = [Entity("Level", "Level 1", L0), Wall("w2", 8, 0, 8, 6, "Generic 300", 0.3), Wall("w3", 8, 7, 0, 7)],
            DeclaredRemovals = new DeclaredRemovals { ProjectId = "project-1", BranchId = "main", ContentRevision = 2, Entities = [new RemovedEntity { Name = "f1", EntityType = "FloorInstance" }] },
        };

        Wall Bound(string name) => (Wall)document.GetElement(new ElementId(App.Coordinator!.TryGetBoundElementId(name)!.Value))!;
        // Waits until the floor's element is gone from the document and nothing is pending.
        Apply(document, second, () => document.GetElement(new ElementId(f1)) is null && App.Coordinator!.PendingCount() == 0);

        // w3 now starts at (8,7) m, so its start point's Y is 7 / 0.3048 ft.
        Assert.Equal(7 / 0.3048, ((LocationCurve)Bound("w3").Location).Curve.GetEndPoint(0).Y, 6);
        Assert.Equal("Generic 300", Bound("w2").WallType.Name);
        Assert.Null(App.Coordinator!.TryGetBoundElementId("f1"));
        // The door design 2 drops without declaring it removed stays, held as a pending deletion.
        Assert.IsType<FamilyInstance>(document.GetElement(new ElementId(App.Coordinator!.TryGetBoundElementId("d1")!.Value)));
        // The accepted checkpoint records d1 among its pending deletions instead of deleting it.
        Assert.Contains(AcceptedCheckpointStorage.Read(document)!.PendingDeletions, entry => entry.SourceName == "d1");
    }

    [Fact]
    public void A_second_design_retypes_a_floor_it_built_and_moves_its_boundary()
    {
        var document = Attached();
        // The floor template fills in @X for the far edge, @T for the type name and @W for the
        // thickness.
        const string F1 = """{"name":"f1","level":@L,"boundary":{"vertices":[{"x":0,"y":0},{"x":@X,"y":0},{"x":@X,"y":6},{"x":0,"y":6}]},"family_type":{"name":"@T","thickness":{"value":@W}}}""";
        WireEntity F(double x, string type, double thickness) => Entity("FloorInstance", "f1", F1.Replace("@L", L0).Replace("@X", $"{x}").Replace("@T", type).Replace("@W", $"{thickness}"));
        Apply(document, Design("h1", F(8, "Floor 150", 0.15)), () => App.Coordinator!.PendingCount() == 0 && App.Coordinator.TryGetBoundElementId("f1") is not null);

        // Returns null while f1 is unbound or its element is not a Floor.
        Floor? Bound() => App.Coordinator!.TryGetBoundElementId("f1") is long id ? document.GetElement(new ElementId(id)) as Floor : null;
        // The second design widens the floor from 8 to 10 m and retypes it from "Floor 150" to
        // "Floor 250". The bounding box's max X must pass 9.5 m in feet, which lies beyond the old
        // 8 m edge.
        Apply(document, Design("h2", F(10, "Floor 250", 0.25)), () => App.Coordinator!.PendingCount() == 0 && Bound()?.FloorType.Name.Contains("250") == true
            && Bound()!.get_BoundingBox(null).Max.X > 9.5 / 0.3048);
    }
}
