using RevitAddin.Core;
using RevitAddin.Tests.Payload;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// The first forward passes of a new session: the pane's catch-up read when its stream opens can meet the
/// service before any design is made (its model has no base hash). A pass then is one with no design yet.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class FirstPassTests : AppWithServiceTests
{
    [Fact]
    public void A_pass_on_the_services_model_before_any_design_writes_nothing_and_the_first_design_lands()
    {
        var document = Attached();
        // The stream's catch-up read, handed on as the pane does, while the attach's passes are still owed.
        var none = new IncrementalModelReader(_ => { }, (_, _) => { })
            .ReadAsync(_service.Client(), _service.SessionId, _service.SessionToken, CancellationToken.None).GetAwaiter().GetResult();
        Assert.True(string.IsNullOrEmpty(none.BaseHash));
        Assert.IsType<RevitForwardApplier>(App.ForwardApplier).OnModelChanged(none);
        AwaitFirstRead(document, HostGoesIdle);
        for (var turn = 0; turn < 10; turn++) { HostGoesIdle(); Thread.Sleep(30); }
        Assert.DoesNotContain(_session.LogLines.Lines, line => line.Contains("Execute failed") || line.Contains("do not agree"));

        var wall = Entity("WallInstance", "w1",
            """{"name":"w1","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":0},"end":{"x":4,"y":0}}}""".Replace("@L", L0));
        Apply(new ModelSnapshot { ProjectId = "project-1", BaseHash = "design-1", Entities = [Entity("Level", "Level 1", L0), wall] },
            () => App.Coordinator!.TryGetBoundElementId("w1") is not null);
    }
}
