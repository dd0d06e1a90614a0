/*
 * Checks three things, timing the latch with a manual clock: the phrase chosen from how much of a
 * drain remains, how a headline takes that phrase, and a latch that stays busy for a quiet period
 * after pending work was last seen.
 */
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Core;

/// <summary>What the busy indicator says while a drain runs, and how long it stays busy after it.</summary>
public class BusyPhraseTests
{
    /// <summary>
    /// Remaining equal to total, or a total of zero, gives "getting started", and more remaining
    /// than total means new work arrived. 1 of 10 is "nearly there", but 1 of 100 and 0 of 10 are
    /// "finishing up".
    /// </summary>
    [Theory]
    [InlineData(10, 0, "getting started")]
    [InlineData(10, 10, "getting started")]
    [InlineData(12, 10, "more work just came in")]
    [InlineData(9, 10, "just getting going")]
    [InlineData(5, 10, "working through it")]
    [InlineData(1, 10, "nearly there")]
    [InlineData(1, 100, "finishing up")]
    [InlineData(0, 10, "finishing up")]
    public void The_phrase_follows_how_much_of_the_drain_is_done(int remaining, int total, string phrase)
    {
        Assert.Equal(phrase, BusyPhrase.For(remaining, total));
    }

    [Fact]
    public void The_headline_carries_the_phrase_only_when_there_is_one()
    {
        var headline = BusyHeadline.Attributed(AddinRunState.Running);

        Assert.Equal("Lanlafen AI is updating your model — nearly there", BusyHeadline.WithPhrase(headline, BusyPhrase.For(1, 10)));
        // A blank phrase leaves the headline as it is, with no dash added.
        Assert.Equal(headline, BusyHeadline.WithPhrase(headline, "  "));
        Assert.Equal("Paused", BusyHeadline.Bare(AddinRunState.Paused));
    }

    [Fact]
    public void The_latch_stays_busy_for_its_quiet_period_after_the_last_work_seen()
    {
        var clock = new ManualClock();
        var latch = new BusyLatch(clock, TimeSpan.FromMilliseconds(500));
        Assert.False(latch.IsBusy);

        // Work is seen at 0 ms and none at 300 ms. The 500 ms quiet period runs from the last
        // sighting, so 200 ms remain and the latch turns idle at 500 ms. A zero period throws.
        latch.Observe(hasPendingWork: true);
        clock.Advance(TimeSpan.FromMilliseconds(300));
        latch.Observe(hasPendingWork: false);
        Assert.True(latch.IsBusy);
        Assert.Equal(TimeSpan.FromMilliseconds(200), latch.QuietRemaining);

        clock.Advance(TimeSpan.FromMilliseconds(200));
        Assert.False(latch.IsBusy);
        Assert.Throws<ArgumentOutOfRangeException>(() => new BusyLatch(clock, TimeSpan.Zero));
    }
}
