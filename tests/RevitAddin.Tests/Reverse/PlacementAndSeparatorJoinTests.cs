/*
 * Three tests run model state through the paths where its results land: a person's move of placed
 * family instances read back and posted to the loopback service, a footing design pushed twice
 * through the forward applier, and an IFC export of a document holding an elliptical room
 * separator. The two payload tests build a document, start a fresh App on a PayloadSession and
 * publish the document. They then drive Revit's idle work by hand through ExternalEvent.RunPending
 * until a condition holds. The Posted helper reads what the service received by polling the
 * session's stored HumanEditBatch events.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Tests.Payload;
using Xunit;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// One state held under two names, joined, seen where the job's answer lands: the
/// reverse read of a person's edit reaching the service and a design applied, through the running
/// payload, and the IFC export of the model.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class PlacementAndSeparatorJoinTests
{
    private const string ProjectId = "project-1";

    /// <summary>
    /// The family placement frames the plan hands out (PointVerbatim, PointWorldRelative) were
    /// apart from the ones the field reader switches on (Verbatim, LevelRelativePoint): a column
    /// or a footing pad the person moved posted no location at all.
    /// </summary>
    [Fact]
    public void A_column_and_a_footing_pad_the_person_moves_reach_the_service_with_their_location()
    {
        using var service = new ServiceStandIn(projectId: ProjectId);
        // The using declarations dispose in reverse order, so the session is disposed before the
        // service it posts to.
        using var session = new PayloadSession();
        var document = session.NewDocument();
        FamilyInstance column, pad;
        // All of this setup commits before the payload starts at session.Start below, so none of
        // it happens while the payload is running.
        using (var transaction = new Transaction(document, "Lanlafen AI: bind"))
        {
            transaction.Start();
            // The binding written here is what ProjectBinding.Read returns once the payload runs,
            // and it points the document at this service's address.
            ProjectBinding.Write(document, new ProjectBindingData
            {
                State = ProjectBindingState.Bound, OwnerType = "user", OwnerId = "dev", ProjectId = ProjectId,
                ServiceBaseUrl = service.BaseAddress.AbsoluteUri,
            });
            // Revit's internal length unit is the foot: a level at 10 ft sits at 3.048 m, the
            // column's expected z.
            var level = Level.Create(document, 10.0);
            FamilySymbol Symbol(string name, BuiltInCategory category)
            {
                var symbol = FamilySymbol.Make(document, Family.Make(document, name, category, FamilyPlacementType.OneLevelBased), name, 1.0, 1.0, 1.0);
                // A Revit family symbol has to be active before instances of it can be placed.
                symbol.Activate();
                return symbol;
            }
            column = document.Create.NewFamilyInstance(new XYZ(0, 0, 10), Symbol("Column", BuiltInCategory.OST_StructuralColumns), level, StructuralType.Column);
            pad = document.Create.NewFamilyInstance(new XYZ(20, 0, 10), Symbol("Pad", BuiltInCategory.OST_StructuralFoundation), level, StructuralType.Footing);
            transaction.Commit();
        }
        var payload = new App();
        session.Start(payload);
        try
        {
            App.PublishSessionDocument(document);
            App.CurrentBinding = ProjectBinding.Read(document);
            // The ! asserts that the document yields a key; the claim for it is settled as held
            // for this project.
            ProjectBinding.Claims.Settle(RevitDocumentKeys.KeyFor(document, Serilog.Log.Logger)!, ProjectId, HostDocumentClaimVerdict.Held);
            // The ledger ties each element id to the name that Posted later matches against
            // element_guid.
            App.Ledger.RecordCreated(column.Id.Value, ElementBindingIdentity.From("Column-1"));
            App.Ledger.RecordCreated(pad.Id.Value, ElementBindingIdentity.From("Pad-1"));
            App.CurrentReverseSession = new ReverseSession(service.Client(), service.SessionId, service.SessionToken, "base-1", null, ProjectId, document);

            using (var transaction = new Transaction(document, "Move"))
            {
                transaction.Start();
                // Both instances move 5 ft along y and keep their z.
                ElementTransformUtils.MoveElement(document, column.Id, new XYZ(0, 5, 0));
                ElementTransformUtils.MoveElement(document, pad.Id, new XYZ(0, 5, 0));
                transaction.Commit();
            }
            // Runs pending external events until the listener has nothing captured, at most 20
            // passes; any handler error is rethrown so it fails the test.
            for (var pass = 0; pass < 20 && App.CurrentReverseListener!.HasCapturedHumanEdits; pass++)
                ExternalEvent.RunPending(session.Ui, (name, error) => throw error);

            // 5 feet across: 1.524 m. The column's z is kept as read; the pad's is taken off its level.
            var columnAt = Posted(service, "Column-1", "location");
            var padAt = Posted(service, "Pad-1", "location");
            // On failure the message carries the last 20 log lines.
            Assert.True(columnAt is not null && padAt is not null, string.Join("\n", session.LogLines.Lines.TakeLast(20)));
            // 5 ft × 0.3048 = 1.524 m, compared to 3 decimal places.
            Assert.Equal(1.524, (double)columnAt!["y"]!, 3);
            Assert.Equal(3.048, (double)columnAt["z"]!, 3);
            Assert.Equal(1.524, (double)padAt!["y"]!, 3);
            // The pad's z is measured from its level: 10 ft placement minus the 10 ft level gives
            // 0.
            Assert.Equal(0.0, (double)padAt["z"]!, 3);
        }
        finally
        {
            payload.Stop();
        }
    }

    /// <summary>
    /// A footing's category was read as Foundation while the footing creator's live read asks for
    /// Footing: a pad the next design moves had no live read and was never moved in place.
    /// </summary>
    [Fact]
    public void A_footing_pad_the_next_design_moves_is_moved_in_place()
    {
        using var service = new ServiceStandIn(projectId: ProjectId);
        using var session = new PayloadSession();
        // Unlike the loader, this test constructs App directly rather than by name from the
        // payload assembly.
        var payload = new App();
        session.Start(payload);
        try
        {
            // Stands in for Revit idling: runs the pending external events and rethrows their
            // errors.
            void Idle() => ExternalEvent.RunPending(session.Ui, (name, error) => throw error);
            App.CurrentServiceClient = service.Client();
            var document = session.NewDocument();
            using (var transaction = new Transaction(document, "Load Family"))
            {
                transaction.Start();
                // Metres divided by 0.3048 give feet, so the loaded type measures 1.8 × 1.2 × 0.45
                // m, the same as the design's footing and its type name.
                FamilySymbol.Make(document, Family.Make(document, "M_Footing-Rectangular", BuiltInCategory.OST_StructuralFoundation, FamilyPlacementType.OneLevelBased), "1800 x 1200 x 450mm", 1.8 / 0.3048, 1.2 / 0.3048, 0.45 / 0.3048);
                transaction.Commit();
            }
            App.PublishSessionDocument(document);
            // The attacher is handed the live session's report, and the Idle call that follows
            // runs the work that the report queued.
            App.ProjectAttacher!.ReportWidgetSession(ProjectId, service.SessionToken, document);
            Idle();
            App.CurrentReverseSession = new ReverseSession(service.Client(), service.SessionId, service.SessionToken, string.Empty, null, ProjectId, document);
            // The reverse session starts with an empty base, and a reconcile is requested so the
            // listener reads the document.
            App.CurrentReverseListener!.RequestReconcile();

            const string L0 = """{"name":"Level 1","elevation":{"value":0},"fennora_element_uid":"level-1"}""";
            static WireEntity Entity(string type, string name, string json) =>
                new() { Type = type, Name = name, Data = JsonDocument.Parse(json).RootElement.Clone() };
            void Apply(string hash, double x, Func<bool> done)
            {
                // Each design is sent only after the document's first read has completed.
                AppWithServiceTests.AwaitFirstRead(document, Idle);
                var design = new ModelSnapshot
                {
                    ProjectId = ProjectId, BaseHash = hash,
                    Entities =
                    [
                        Entity("Level", "Level 1", L0),
                        Entity("FootingInstance", "ft1", """{"name":"ft1","level":@L,"location":{"x":@x,"y":3},"width":{"value":1.8},"length":{"value":1.2},"depth":{"value":0.45},"family_type":{"name":"F1","category":{"name":"Structural Foundations"},"family":"M_Footing-Rectangular","type_name":"1800 x 1200 x 450mm"}}""".Replace("@L", L0).Replace("@x", $"{x}")),
                    ],
                };
                // Re-sends the design every 10 turns, on turns 0, 10, 20 and so on, idling in
                // between, for at most 200 turns of 50 ms, about 10 s.
                for (var turn = 0; turn < 200 && !done(); turn++, Thread.Sleep(50))
                {
                    if (turn % 10 == 0) App.ForwardApplier!.OnModelChanged(design);
                    Idle();
                }
                Assert.True(done(), string.Join("\n", session.LogLines.Lines.TakeLast(20)));
            }
            // Resolves ft1 through the coordinator's binding; it gives null while ft1 is unbound
            // or its element is not a FamilyInstance.
            FamilyInstance? Pad() => App.Coordinator!.TryGetBoundElementId("ft1") is long id ? document.GetElement(new ElementId(id)) as FamilyInstance : null;

            Apply("h1", 2, () => App.Coordinator!.PendingCount() == 0 && Pad() is not null);
            var pad = Pad()!;
            // Design h2 puts x at 5 m, which is 5 / 0.3048 ≈ 16.404 ft; done when the pad's point
            // matches within 1e-6 and nothing is pending.
            Apply("h2", 5, () => App.Coordinator!.PendingCount() == 0 && Math.Abs(((LocationPoint)pad.Location).Point.X - 5 / 0.3048) < 1e-6);

            // The same instance still holding the binding shows that the pad was moved, not
            // deleted and recreated.
            Assert.Same(pad, Pad());
        }
        finally
        {
            payload.Stop();
        }
    }

    /// <summary>
    /// The separator's curve shape the reader hands out (Unsupported) and the scope the projection
    /// switches on (Unstatable) were apart from the rules' Other and UnstatableCurve: an elliptical
    /// room separator was measured as a line and refused the whole export.
    /// </summary>
    [Fact]
    public void An_elliptical_room_separator_is_kept_out_of_the_IFC_export_and_reported()
    {
        // A separate IFC test document holding one wall from 0 to 20.
        var document = Ifc.IfcDocuments.Project();
        var wall = Ifc.IfcDocuments.Wall(document, 0, 20);
        var separator = Ifc.IfcDocuments.InTransaction(document, () =>
        {
            var level = Ifc.IfcDocuments.FirstLevel(document);
            var planType = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(type => type.ViewFamily == ViewFamily.FloorPlan);
            var curves = new CurveArray();
            // A half ellipse centred at (10, 10) with radii 4 and 2, swept from 0 to π, so the
            // boundary line is not straight.
            curves.Append(Ellipse.CreateCurve(new XYZ(10, 10, 0), 4, 2, XYZ.BasisX, XYZ.BasisY, 0, Math.PI));
            return document.Create.NewRoomBoundaryLines(SketchPlane.Create(document, level.Id), curves, ViewPlan.Create(document, planType.Id, level.Id))[0];
        });
        // A unique folder per run keeps export output from colliding.
        var folder = Path.Combine(Path.GetTempPath(), "ifc-separator-" + Guid.NewGuid().ToString("N"));
        try
        {
            RevitIfcExportPipeline.ExportWithFennoRaPsets(document, folder, Serilog.Log.Logger, out _, out var failures, id => id == wall.Id.Value);

            // Exactly one failure comes back; it has the kept severity and names only the
            // separator.
            var kept = Assert.Single(failures);
            Assert.Equal(RoomSeparatorProjectionRules.KeptSeverity, kept.Severity);
            Assert.Equal([separator.Id.Value], kept.ElementIds);
        }
        finally
        {
            // The folder is removed even when an assertion fails.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The first value the service was sent for an element's field, waiting a little for the sender.</summary>
    private static JsonNode? Posted(ServiceStandIn service, string element, string field)
    {
        // Polls every 50 ms for up to 10 s from the first call.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(50))
        {
            var posted = service.Sessions.EventsOf(service.SessionId)
                .Select(stored => JsonNode.Parse(stored.Json)!)
                .Where(stored => (string?)stored["type"] == "HumanEditBatch")
                .SelectMany(batch => batch["payload"]!["items"]!.AsArray())
                .Where(item => (string?)item!["element_guid"] == element)
                .SelectMany(item => item!["overrides"]?.AsArray() ?? [])
                .FirstOrDefault(value => (string?)value!["field"] == field);
            // Once the deadline passes, posted is still null here, so the helper returns null
            // rather than throwing.
            if (posted is not null || DateTime.UtcNow > deadline) return posted?["value"];
        }
    }
}
