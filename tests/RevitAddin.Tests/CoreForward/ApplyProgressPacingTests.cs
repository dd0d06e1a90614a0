using RevitAddin.Core;
using RevitAddin.Tests.Core;
using Xunit;

namespace RevitAddin.Tests.CoreForward;

/// <summary>
/// While a forward pass is still draining, the caller hears a changed report only after a quiet
/// interval; a quiescent pass is always told at once, an identical report never twice, and the
/// applied count adds the host writes of every pass on one base.
/// </summary>
public class ApplyProgressPacingTests
{
    private static readonly ApplyReportTarget Job = new("session-1", "doc-1");

    private static AppliedElement Receipt(string name, ApplyOp op) => new(name, 1, "wall", op);

    [Fact]
    public void A_draining_pass_pauses_its_reports_until_the_interval_and_a_quiescent_one_is_told_at_once()
    {
        var clock = new ManualClock();
        var reporter = new ApplyProgressReporter(clock);

        var first = reporter.AfterPass(Job, "h1", [Receipt("w1", ApplyOp.Created)], pending: 3, quiescent: false);
        Assert.Equal(1, first!.Value.Applied);

        // Changed, still draining, one second later: withheld.
        clock.Advance(TimeSpan.FromSeconds(1));
        Assert.Null(reporter.AfterPass(Job, "h1", [Receipt("w2", ApplyOp.Created)], pending: 2, quiescent: false));

        // Past the draining interval, the changed report goes out with the sum of this base's writes
        // (an unchanged element is no host write).
        clock.Advance(ApplyProgressReporter.DrainingInterval);
        var paced = reporter.AfterPass(Job, "h1", [Receipt("w3", ApplyOp.Updated), Receipt("w4", ApplyOp.Unchanged)], pending: 1, quiescent: false);
        Assert.Equal((3, 1), (paced!.Value.Applied, paced.Value.Pending));

        // The quiescent close is told at once, and the identical close is not told again.
        var done = reporter.AfterPass(Job, "h1", [], pending: 0, quiescent: true);
        Assert.True(done!.Value.Quiescent);
        Assert.Null(reporter.AfterPass(Job, "h1", [], pending: 0, quiescent: true));

        // A new base starts its count over and is told at once.
        var next = reporter.AfterPass(Job, "h2", [Receipt("w5", ApplyOp.Recreated)], pending: 4, quiescent: false);
        Assert.Equal(("h2", 1), (next!.Value.BaseHash, next.Value.Applied));
    }
}
