using System.Text.Json.Nodes;
using RevitAddin.Core;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// From the running payload: the reason a forward pass hands out for a hold is the one the
/// sentence is read by, so the sentence the service is sent after a Stop says what happened.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class HoldReasonTests : AppWithServiceTests
{
    public override void Dispose()
    {
        // The guard outlives the payload: the Stop below is not left standing for the next test.
        App.CurrentGuard?.Resume();
        base.Dispose();
    }

    private static ModelSnapshot Design(string hash, params string[] walls) => new()
    {
        ProjectId = "project-1",
        BaseHash = hash,
        Entities =
        [
            Entity("Level", "Level 1", L0),
            .. walls.Select((name, i) => Entity("WallInstance", name,
                """{"name":"@n","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":@y},"end":{"x":6,"y":@y}}}"""
                    .Replace("@n", name).Replace("@L", L0).Replace("@y", $"{4 * i}"))),
        ],
    };

    [Fact]
    public void A_hold_reaches_the_pane_and_the_service_with_the_sentence_its_reason_is_read_by()
    {
        var document = Attached();

        // A design that names no project: the pass holds for the project connection, and the pane is told so.
        NativeOperationHoldNotice? held = null;
        App.ReportNativeOperationHold = (_, notice) => held ??= notice;
        App.ForwardApplier!.OnModelChanged(Design("h0", "w1") with { ProjectId = "" });
        for (var turn = 0; turn < 40 && held is null; turn++) HostGoesIdle();
        App.ReportNativeOperationHold = null;
        Assert.Equal("Waiting for the model's project connection.", held?.Summary);

        Apply(Design("h1", "w1"), () => App.Coordinator!.TryGetBoundElementId("w1") is not null);
        // The person presses Stop (and confirms) after the pass's first write of design 2: the
        // rolled-back pass reaches the service as a change that could not be applied.
        var stopped = false;
        EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> stopMidPass = (_, e) =>
        {
            if (stopped || !e.GetTransactionNames().Any(name => name.StartsWith("Lanlafen AI", StringComparison.Ordinal))) return;
            stopped = true;
            App.HardStop();
        };
        _session.Ui.Application.DocumentChanged += stopMidPass;
        Apply(Design("h2", "w1", "w2"), () => stopped);
        _session.Ui.Application.DocumentChanged -= stopMidPass;

        JsonNode? failure = null;
        for (var wait = 0; wait < 100 && failure is null; wait++, Thread.Sleep(50))
        {
            HostGoesIdle();
            failure = _service.Sessions.EventsOf(_service.SessionId)
                .Select(stored => JsonNode.Parse(stored.Json)!["payload"]?["failure"])
                .FirstOrDefault(found => found is not null);
        }
        Assert.True(failure is not null, string.Join("\n", _session.LogLines.Lines.TakeLast(20)));
        Assert.Equal("A change could not be applied safely. Review it in Lanlafen AI.", (string?)failure!["message"]);
        Assert.Equal("ChangeFailed", (string?)failure["hold"]);
    }
}
