/*
 * Exercises PassDeadline, the point after which a forward pass starts no new work, together with
 * ElementCostModel and ApplyDrainTiming. Every test drives a ManualClock, so elapsed time is
 * exactly what Advance added. A deadline is built from a clock and an optional window, and Earlier
 * moves it back by a reserve. ElementCostModel weighs a kind's observed cost against the
 * milliseconds left. ApplyDrainTiming joins passes that start while a drain continues into one
 * span with one summary.
 */
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Core;

/// <summary>The pass deadline a forward pass stops starting work at, and the drain span it is timed in.</summary>
public class ForwardApplyDeadlineTests
{
    [Fact]
    public void A_pass_deadline_expires_once_its_window_has_passed()
    {
        var clock = new ManualClock();
        var deadline = PassDeadline.After(clock, TimeSpan.FromMilliseconds(200));

        clock.Advance(TimeSpan.FromMilliseconds(150));
        Assert.False(deadline.Expired(clock.Now));
        // A 200 ms window less 150 ms elapsed leaves 50 ms, compared to six decimal places.
        Assert.Equal(50d, deadline.RemainingMilliseconds(clock.Now), 6);

        // This brings the clock to exactly 200 ms. The deadline counts as expired at its boundary,
        // and the time left is reported as 0 rather than going negative.
        clock.Advance(TimeSpan.FromMilliseconds(50));
        Assert.True(deadline.Expired(clock.Now));
        Assert.Equal(0d, deadline.RemainingMilliseconds(clock.Now));
    }

    [Fact]
    public void No_window_and_the_default_deadline_never_expire()
    {
        var clock = new ManualClock();
        clock.Advance(TimeSpan.FromDays(1));

        Assert.False(PassDeadline.After(clock, null).Expired(clock.Now));
        // A default struct behaves like no deadline at all. So does None, even after being moved
        // an hour earlier.
        Assert.False(default(PassDeadline).Expired(clock.Now));
        Assert.Equal(double.PositiveInfinity, PassDeadline.None.RemainingMilliseconds(clock.Now));
        Assert.False(PassDeadline.None.Earlier(TimeSpan.FromHours(1)).Expired(clock.Now));
    }

    [Fact]
    public void A_tail_reserve_moves_the_deadline_earlier_and_ElementCostModel_then_refuses_a_kind_that_does_not_fit()
    {
        var clock = new ManualClock();
        var deadline = PassDeadline.After(clock, TimeSpan.FromMilliseconds(100));
        // The tail deadline falls 40 ms before the pass deadline, at 60 ms. At 70 ms the pass
        // still has 30 ms left, but the tail has passed.
        var tail = deadline.Earlier(TimeSpan.FromMilliseconds(40));

        clock.Advance(TimeSpan.FromMilliseconds(70));
        Assert.False(deadline.Expired(clock.Now));
        Assert.True(tail.Expired(clock.Now));

        var costs = new ElementCostModel();
        costs.Observe("wall", 50);
        // 30 ms left of the pass: a wall expected at 50 ms is not started once the pass has changed something.
        Assert.False(costs.ShouldStart("wall", deadline.RemainingMilliseconds(clock.Now), hasChangedThisPass: true));
        // Before the pass has changed anything, the wall is started despite its 50 ms cost. Grid
        // has no observed cost, so it is started even after a change.
        Assert.True(costs.ShouldStart("wall", deadline.RemainingMilliseconds(clock.Now), hasChangedThisPass: false));
        Assert.True(costs.ShouldStart("grid", deadline.RemainingMilliseconds(clock.Now), hasChangedThisPass: true));
    }

    [Fact]
    public void Re_entered_passes_join_one_drain_span_and_only_the_last_reports()
    {
        var clock = new ManualClock();
        var timing = new ApplyDrainTiming(clock);

        Assert.True(timing.PassStarted());
        clock.Advance(TimeSpan.FromMilliseconds(2));
        // The drain continues, so no summary is given yet. The next PassStarted returns false
        // because it joins the same span.
        Assert.Null(timing.PassEnded(elementsApplied: 3, drainContinues: true));

        clock.Advance(TimeSpan.FromMilliseconds(3));
        Assert.False(timing.PassStarted());
        clock.Advance(TimeSpan.FromMilliseconds(3));
        var summary = timing.PassEnded(elementsApplied: 1, drainContinues: false);

        // The summary covers two passes and 3+1 = 4 elements. 5 ms matches the passes' own
        // durations, 2 + 3. 8 ms matches the whole span, including the 3 ms gap between the
        // passes.
        Assert.Equal(new ApplyDrainSummary(2, 4, TimeSpan.FromMilliseconds(5), TimeSpan.FromMilliseconds(8)), summary);
        // Once the span has closed, the next start opens a new one.
        Assert.True(timing.PassStarted());
    }

    [Fact]
    public void A_pass_that_ends_without_starting_is_refused()
    {
        var timing = new ApplyDrainTiming(new ManualClock());

        Assert.Throws<InvalidOperationException>(() => timing.PassEnded(0, drainContinues: false));
    }
}
