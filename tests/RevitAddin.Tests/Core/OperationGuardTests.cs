/*
 * Checks OperationGuard, which holds back or cancels apply and read passes. While paused,
 * RunOrDefer keeps only the newest action for each channel and runs the kept ones on Resume. Stop
 * cancels the token of the operation already begun. A refused synchronization grant leaves a halt
 * that Resume does not lift.
 */
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Core;

/// <summary>The pause/stop rules every apply and read pass rests on.</summary>
public class OperationGuardTests
{
    [Fact]
    public void PausedGuardDefersEachChannelsLatestPassUntilResume()
    {
        var guard = new OperationGuard();
        var ran = new List<string>();
        guard.Pause();
        guard.RunOrDefer("forward", () => ran.Add("forward-1"));
        // This replaces forward-1 in the forward channel, so forward-1 never runs.
        guard.RunOrDefer("forward", () => ran.Add("forward-2"));
        guard.RunOrDefer("reverse", () => ran.Add("reverse"));
        Assert.Empty(ran);
        Assert.Equal(SyncHalt.PauseOrHardStop, guard.Halt);

        guard.Resume();

        // Order() sorts the names, so only which actions ran is checked, not their order across
        // channels.
        Assert.Equal(["forward-2", "reverse"], ran.Order());
        Assert.False(guard.IsHalted);
    }

    [Fact]
    public void StopCancelsTheRunningOperationAndARejectedSchemaHoldsAfterResume()
    {
        var guard = new OperationGuard();
        CancellationToken token = guard.BeginOperation("forward");
        guard.Stop();
        guard.EndOperation();
        Assert.True(token.IsCancellationRequested);
        Assert.True(guard.LastOperation!.Canceled);

        // Without synchronization admitted, the guard stays halted for the wire schema alone after
        // Resume. A new operation still gets a token that is not canceled.
        guard.ReceiveGrants(admitSynchronization: false);
        guard.Resume();
        Assert.Equal(SyncHalt.WireSchemaAlone, guard.Halt);
        Assert.False(guard.BeginOperation("forward").IsCancellationRequested);
    }
}
