using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Tests.Payload;
using Xunit;

namespace RevitAddin.Tests.Reverse;

/// <summary>
/// On the stand-in host: the payload's reverse listener, made at Start, reads a person's own
/// transaction on a bound document back from DocumentChanged and posts it to the service as a
/// human edit; the add-in's own writes are not read back as a person's.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class ReverseSyncTests
{
    private const string ProjectId = "project-1";

    /// <summary>The running payload with one document bound to the service's project and one wall the add-in made.</summary>
    private sealed class BoundDocument : IDisposable
    {
        public BoundDocument()
        {
            Service = new ServiceStandIn(projectId: ProjectId);
            Session = new PayloadSession();
            Document = Session.NewDocument();
            // The file as it was saved bound: its stamp and a wall, before this payload runs.
            using (var transaction = new Transaction(Document, "Lanlafen AI: bind"))
            {
                transaction.Start();
                ProjectBinding.Write(Document, new ProjectBindingData
                {
                    State = ProjectBindingState.Bound,
                    OwnerType = "user",
                    OwnerId = "dev",
                    ProjectId = ProjectId,
                    ServiceBaseUrl = Service.BaseAddress.AbsoluteUri,
                });
                var level = Level.Create(Document, 0.0);
                Wall = Wall.Create(Document, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(20, 0, 0)), level.Id, false);
                transaction.Commit();
            }
            Payload = new App();
            Session.Start(Payload);
            App.PublishSessionDocument(Document);
            App.CurrentBinding = ProjectBinding.Read(Document);
            ProjectBinding.Claims.Settle(RevitDocumentKeys.KeyFor(Document, Serilog.Log.Logger)!, ProjectId, HostDocumentClaimVerdict.Held);
            App.Ledger.RecordCreated(Wall.Id.Value, ElementBindingIdentity.From("Wall-1"));
            App.CurrentReverseSession = new ReverseSession(
                Service.Client(), Service.SessionId, Service.SessionToken, "base-1", null, ProjectId, Document);
        }

        public ServiceStandIn Service { get; }
        public PayloadSession Session { get; }
        public App Payload { get; }
        public Document Document { get; }
        public Wall Wall { get; }

        public RevitReverseListener Listener => App.CurrentReverseListener!;

        /// <summary>The host going idle: the external events raised since the last idle run.</summary>
        public void Idle() => ExternalEvent.RunPending(Session.Ui, (name, error) => throw error);

        /// <summary>Idles until the listener holds no captured edit (each drain pass may ask for the next).</summary>
        public void IdleUntilDrained()
        {
            for (var pass = 0; pass < 20 && Listener.HasCapturedHumanEdits; pass++) Idle();
        }

        /// <summary>The human edit batches the service has stored for the session.</summary>
        public IReadOnlyList<JsonObject> HumanEdits() => Service.Sessions.EventsOf(Service.SessionId)
            .Select(stored => JsonNode.Parse(stored.Json)!.AsObject())
            .Where(stored => (string?)stored["type"] == "HumanEditBatch")
            .ToList();

        /// <summary>The first value the service was sent for an element's field, waiting a little for the sender.</summary>
        public JsonNode? Posted(string element, string field)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                var posted = HumanEdits()
                    .SelectMany(batch => batch["payload"]!["items"]!.AsArray())
                    .Where(item => (string?)item!["element_guid"] == element)
                    .SelectMany(item => item!["overrides"]?.AsArray() ?? [])
                    .FirstOrDefault(value => (string?)value!["field"] == field);
                if (posted is not null || DateTime.UtcNow > deadline) return posted?["value"];
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Payload.Stop();
            Session.Dispose();
            Service.Dispose();
        }
    }

    [Fact]
    public void A_wall_the_person_moves_in_their_own_transaction_reaches_the_service_as_a_human_edit()
    {
        using var bound = new BoundDocument();

        using (var transaction = new Transaction(bound.Document, "Move"))
        {
            transaction.Start();
            ElementTransformUtils.MoveElement(bound.Document, bound.Wall.Id, new XYZ(0, 5, 0));
            transaction.Commit();
        }
        Assert.True(bound.Listener.HasCapturedHumanEdits);
        bound.IdleUntilDrained();

        // 5 feet across: the wall's line now runs 1.524 m off where the add-in built it.
        var line = bound.Posted("Wall-1", "location_line");
        Assert.NotNull(line);
        Assert.Equal(1.524, (double)line!["start"]!["y"]!, 3);
        Assert.Equal(1.524, (double)line["end"]!["y"]!, 3);
        Assert.All(bound.HumanEdits(), batch => Assert.Equal("user", (string?)batch["actor"]));
        Assert.False(bound.Listener.HasCapturedHumanEdits);
    }

    [Fact]
    public void The_add_ins_own_write_is_not_read_back_as_a_persons_edit()
    {
        using var bound = new BoundDocument();

        using (var operation = new RevitAddin.Tests.Forward.ForwardOperation(bound.Document))
        {
            using (var transaction = RevitDocumentWriteGuard.NewTransaction(bound.Document, FennoRaTransactionName.ForApplyPass(2)))
            {
                transaction.Start();
                ElementTransformUtils.MoveElement(bound.Document, bound.Wall.Id, new XYZ(0, 5, 0));
                transaction.Commit();
            }
            Assert.Equal(TransactionStatus.Committed, operation.Keep(bound.Document, [], [bound.Wall.Id.Value]));
        }
        bound.IdleUntilDrained();

        Assert.False(bound.Listener.HasCapturedHumanEdits);
        Assert.Empty(bound.HumanEdits());
    }

    [Fact]
    public void The_add_ins_own_write_rolled_back_is_not_read_back_as_a_persons_deletion()
    {
        using var bound = new BoundDocument();

        // A terminate before the operation is kept: the wall the pass made (and bound) is rolled back.
        using (new RevitAddin.Tests.Forward.ForwardOperation(bound.Document))
        {
            using var transaction = RevitDocumentWriteGuard.NewTransaction(bound.Document, FennoRaTransactionName.ForApplyPass(2));
            transaction.Start();
            var made = Wall.Create(bound.Document, Line.CreateBound(new XYZ(0, 10, 0), new XYZ(20, 10, 0)), bound.Wall.LevelId, false);
            transaction.Commit();
            App.Ledger.RecordCreated(made.Id.Value, ElementBindingIdentity.From("Wall-2"));
        }
        Assert.False(bound.Listener.HasCapturedHumanEdits);
        bound.IdleUntilDrained();

        Assert.Empty(bound.HumanEdits());
    }

    [Fact]
    public void A_person_s_edit_of_a_document_bound_to_no_project_is_held_not_posted()
    {
        using var bound = new BoundDocument();
        using (var transaction = new Transaction(bound.Document, "Disconnect"))
        {
            transaction.Start();
            ProjectBinding.Write(bound.Document, ProjectBinding.Read(bound.Document)!.Unbind(DateTimeOffset.UtcNow));
            transaction.Commit();
        }
        bound.Idle();

        using (var transaction = new Transaction(bound.Document, "Move"))
        {
            transaction.Start();
            ElementTransformUtils.MoveElement(bound.Document, bound.Wall.Id, new XYZ(0, 5, 0));
            transaction.Commit();
        }
        bound.Idle();

        Assert.True(bound.Listener.HasCapturedHumanEdits);
        Assert.Empty(bound.HumanEdits());
    }
}
