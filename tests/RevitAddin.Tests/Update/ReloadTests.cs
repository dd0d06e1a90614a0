/*
 * Drives the live reload of a staged payload from offer to unload proof, using the real swap,
 * notice bar and retry schedule over a test install. Time is driven by the test: the runtime, the
 * retry schedule and the unload checks all read _now through Clock, so a test moves time by adding
 * to _now rather than waiting. StageAndOffer publishes a version, offers it against the running
 * identity and feeds the outcome to the notice bar. ProveUnload then advances the clock until the
 * replaced context gets a verdict. Tests call StartAtLaunch first, because swap.Current supplies
 * the identity that offers are made against.
 */
using RevitAddin.Update;
using Xunit;

namespace RevitAddin.Tests.Update;

public class ReloadTests
{
    private static readonly AddinUpdateFlags On = new(downloads: true, remoteCheck: true);

    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test starts its clock at
    /// 100 seconds.
    /// </summary>
    private TimeSpan _now = TimeSpan.FromSeconds(100);

    private TimeSpan Clock() => _now;

    /// <summary>
    /// The entry assembly's own bytes plus a version.txt holding the label, so each version
    /// publishes different content and gets its own manifest hash.
    /// </summary>
    private static Dictionary<string, byte[]> Payload(string version) => new()
    {
        [AssemblyPayloadRuntime.EntryAssembly + ".dll"] = AssemblyPayloadRuntime.EntryAssemblyBytes(),
        ["version.txt"] = System.Text.Encoding.UTF8.GetBytes(version),
    };

    /// <summary>
    /// Fails the test unless the updater stages the offer. The notice bar gets the swap's current
    /// LiveSwapAllowed, which is the flag an unproven unload turns off.
    /// </summary>
    private async Task<VerifiedPayload> StageAndOffer(UpdateInstall install, string version, NoticeBarState notices, PayloadSwap swap, RunningPayload running)
    {
        var sha = install.Publish(version, Payload(version));
        var outcome = await install.Updater().OfferAsync(install.Offer(sha), running, CancellationToken.None);
        notices.AfterOffer(install.Offer(sha), outcome, swap.LiveSwapAllowed);
        return Assert.IsType<UpdateOutcome.Staged>(outcome).Payload;
    }

    /// <summary>
    /// Each undecided TryDecide advances the clock by one RemeasureInterval, so the next call
    /// happens one interval later in test time. The loop ends only when a verdict comes back.
    /// </summary>
    private PayloadUnload ProveUnload(PendingUnload pending)
    {
        PayloadUnload? verdict;
        while ((verdict = pending.TryDecide()) is null)
        {
            _now += PendingUnload.RemeasureInterval;
        }
        return verdict;
    }

    [Fact]
    public async Task Reload_now_swaps_the_payload_on_idle_proves_the_old_one_unloaded_and_starts_the_new_one()
    {
        using var install = new UpdateInstall();
        var runtime = new AssemblyPayloadRuntime(Clock);
        var said = new List<UpdateNotice>();
        // Notices are appended to said, so said[^1] is the newest one.
        var swap = new PayloadSwap(runtime, install.Store, install.Target, LoaderApiVersion.Current, On, said.Add);
        var notices = new NoticeBarState();
        var retries = new ReloadRetrySchedule(Clock);
        var baseline = new PayloadCandidate.Baseline("installed", Path.Combine(install.InstallDirectory, "payload"));
        swap.StartAtLaunch(PayloadActivation.Choose(install.Store, AddinUpdateTrust.Load(install.InstallDirectory), install.Target, LoaderApiVersion.Current, On, baseline.Directory), baseline);

        for (var version = 1; version <= 2; version++)
        {
            // The second pass offers 1.2.0 against 1.1.0, because the running identity is read
            // after the first swap.
            var next = await StageAndOffer(install, $"1.{version}.0", notices, swap, swap.Current!.Identity);
            // Reload now: the click arms the request, the raise is queued, the idle runs it.
            Assert.True(notices.RequestReload());
            // The retry window is keyed by the manifest hash that the notice bar armed, the same
            // value OnExecute checks two lines down.
            Assert.True(retries.Request(notices.PayloadToReload!.ManifestSha256));
            Assert.Equal(ReloadRetryStep.Wait, retries.AfterRaise(ReloadRaiseAnswer.Accepted));
            Assert.Equal(ReloadRetryStep.Ready, retries.OnExecute(notices.PayloadToReload?.ManifestSha256));
            var swapped = swap.TrySwap(next, baseline);
            // Reporting success closes the retry window, so the next pass's Request is accepted
            // again.
            retries.CompleteAttempt(swapped);
            // Feeding the newest notice back clears the pending payload, which the Null check
            // below relies on.
            notices.AfterSwap(said[^1]);

            Assert.True(swapped);
            Assert.Equal(next.ManifestSha256, swap.Current!.Identity.ManifestSha256);
            Assert.Equal(new UpdateNotice.Updated($"1.{version}.0"), said[^1]);
            var verdict = ProveUnload(swap.UnloadAwaitingProof!);
            // Recording a proven unload keeps LiveSwapAllowed on. The never-proven test shows that
            // without it a later TrySwap throws.
            swap.RecordUnloadProof(verdict);
            Assert.True(verdict.Unloaded, verdict.Reason);
            Assert.True(swap.LiveSwapAllowed);
            Assert.Null(notices.PendingPayload);
        }

        // The first swap stops the installed baseline and the second stops 1.1.0; 1.2.0 is still
        // running.
        Assert.Equal(["installed", "1.1.0"], runtime.Stopped);
    }

    [Fact]
    public async Task A_busy_payload_defers_the_swap_with_one_waiting_notice()
    {
        using var install = new UpdateInstall();
        var runtime = new AssemblyPayloadRuntime(Clock);
        var said = new List<UpdateNotice>();
        var swap = new PayloadSwap(runtime, install.Store, install.Target, LoaderApiVersion.Current, On, said.Add);
        var baseline = new PayloadCandidate.Baseline("installed", Path.Combine(install.InstallDirectory, "payload"));
        swap.StartAtLaunch(baseline, baseline);
        var next = await StageAndOffer(install, "1.1.0", new NoticeBarState(), swap, swap.Current!.Identity);

        runtime.Busy = true;
        // While the runtime reports busy, TrySwap declines. Two declines still produce a single
        // Waiting notice, as the final assertion shows.
        Assert.False(swap.TrySwap(next, baseline));
        Assert.False(swap.TrySwap(next, baseline));
        runtime.Busy = false;
        Assert.True(swap.TrySwap(next, baseline));

        Assert.Equal([new UpdateNotice.Waiting("1.1.0"), new UpdateNotice.Updated("1.1.0")], said);
    }

    [Fact]
    public async Task A_staged_payload_that_fails_to_start_is_quarantined_and_the_previous_one_runs_again()
    {
        using var install = new UpdateInstall();
        var runtime = new AssemblyPayloadRuntime(Clock);
        var said = new List<UpdateNotice>();
        var swap = new PayloadSwap(runtime, install.Store, install.Target, LoaderApiVersion.Current, On, said.Add);
        var baseline = new PayloadCandidate.Baseline("installed", Path.Combine(install.InstallDirectory, "payload"));
        swap.StartAtLaunch(baseline, baseline);
        var next = await StageAndOffer(install, "1.1.0", new NoticeBarState(), swap, swap.Current!.Identity);

        runtime.FailNextStart = true;
        // TrySwap reports true because the attempt finished, even though the new payload failed to
        // start and the baseline runs again.
        Assert.True(swap.TrySwap(next, baseline));

        var failed = Assert.IsType<UpdateNotice.Failed>(Assert.Single(said));
        Assert.Equal("installed", failed.RunningLabel);
        Assert.Contains("quarantined", failed.Reason);
        Assert.True(install.Store.IsQuarantined(next.ManifestSha256));
        Assert.Null(install.Store.ReadActive(install.Target));
        // A null manifest hash means the running payload is the baseline again.
        Assert.Null(swap.Current!.Identity.ManifestSha256);
    }

    [Fact]
    public async Task An_unload_never_proven_turns_live_swap_off_for_the_session()
    {
        using var install = new UpdateInstall();
        var runtime = new AssemblyPayloadRuntime(Clock);
        var swap = new PayloadSwap(runtime, install.Store, install.Target, LoaderApiVersion.Current, On, _ => { });
        var notices = new NoticeBarState();
        var baseline = new PayloadCandidate.Baseline("installed", Path.Combine(install.InstallDirectory, "payload"));
        swap.StartAtLaunch(baseline, baseline);
        Assert.True(swap.TrySwap(await StageAndOffer(install, "1.1.0", notices, swap, swap.Current!.Identity), baseline));
        // The replaced context is still referenced: every measurement finds it loaded.
        var measured = new List<int>();
        // Replaces the measurement with one that records each collection count it is asked for and
        // always reports the context still loaded; the third argument is a no-op.
        var pinned = new PendingUnload(swap.UnloadAwaitingProof!.ContextName, collections => { measured.Add(collections); return new PayloadUnload(false, collections); }, () => { }, Clock);

        var verdict = ProveUnload(pinned);
        swap.RecordUnloadProof(verdict);

        Assert.False(verdict.Unloaded);
        // Quick measurements until the deadline, then one full one that becomes the verdict.
        Assert.Equal(PendingUnload.FullCollections, measured[^1]);
        Assert.All(measured[..^1], collections => Assert.Equal(PendingUnload.QuickCollections, collections));
        Assert.False(swap.LiveSwapAllowed);
        var later = await StageAndOffer(install, "1.2.0", notices, swap, swap.Current!.Identity);
        Assert.Contains("could not prove", Assert.Throws<InvalidOperationException>(() => swap.TrySwap(later, baseline)).Message);
    }

    [Fact]
    public void The_retry_window_stops_when_consent_moves_and_asks_for_a_restart_after_thirty_seconds_or_a_refused_raise()
    {
        var retries = new ReloadRetrySchedule(Clock);
        // Consent stays with the first hash: a second request is refused, and executing for
        // another hash stops the attempt and frees the window for a new request.
        Assert.True(retries.Request("a"));
        Assert.False(retries.Request("b"));
        Assert.Equal(ReloadRetryStep.Stop, retries.OnExecute("b"));

        Assert.True(retries.Request("a"));
        Assert.Equal(ReloadRetryStep.Ready, retries.OnExecute("a"));
        retries.CompleteAttempt(finished: false);
        // After a failed attempt an immediate idle waits and one second later it is ready. By 31
        // seconds after the attempt (100 s to 131 s) the window has lapsed into RestartRequired.
        Assert.Equal(ReloadRetryStep.Wait, retries.OnIdle("a"));
        _now += TimeSpan.FromSeconds(1);
        Assert.Equal(ReloadRetryStep.Ready, retries.OnIdle("a"));
        _now += TimeSpan.FromSeconds(30);
        Assert.Equal(ReloadRetryStep.RestartRequired, retries.OnExecute("a"));

        Assert.True(retries.Request("a"));
        // A denied raise asks for a restart at once, and after shutdown no new request is taken.
        Assert.Equal(ReloadRetryStep.RestartRequired, retries.AfterRaise(ReloadRaiseAnswer.Denied));
        retries.OnShutdown();
        Assert.False(retries.Request("a"));
    }
}
