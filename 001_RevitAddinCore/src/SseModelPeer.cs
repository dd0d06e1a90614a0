using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RevitAddin.Core;

/// <summary>
/// Consumes the broker's one-way model-change event stream.
/// Each event only causes the handler to re-fetch the model state; the
/// notification itself carries no model data.
/// </summary>
public sealed class SseModelPeer
{
    private readonly Func<string?, CancellationToken, IAsyncEnumerable<string>> _openStream;
    private readonly Func<CancellationToken, Task> _onModelChange;
    private readonly Action<Exception>? _onError;
    // The consent-channel seams. `onGrants == null` is the bare event-only path: it neither
    // withholds nor accepts grants.
    private readonly Action<Wire.GrantsFrame>? _onGrants;
    private readonly Action? _onAwaitingGrants;

    /// <summary>
    /// The Id of the last SSE event this peer received. Starts <see langword="null"/> — a fresh
    /// connection asks for no replay — and survives reconnects, so a dropped socket resubscribes
    /// with it.
    /// </summary>
    private string? _lastEventId;

    /// <summary>
    /// The `Last-Event-ID` the next connection would send. Null before the first event that
    /// carried an id.
    /// </summary>
    public string? LastEventId => _lastEventId;

    public SseModelPeer(
        Func<string?, CancellationToken, IAsyncEnumerable<string>> openStream,
        Func<CancellationToken, Task> onModelChange,
        Action<Exception>? onError = null,
        Action<Wire.GrantsFrame>? onGrants = null,
        Action? onAwaitingGrants = null)
    {
        _openStream = openStream ?? throw new ArgumentNullException(nameof(openStream));
        _onModelChange = onModelChange ?? throw new ArgumentNullException(nameof(onModelChange));
        _onError = onError;
        _onGrants = onGrants;
        _onAwaitingGrants = onAwaitingGrants;
    }

    /// <summary>
    /// Runs until cancelled: each pass opens the stream with the last seen event id, then waits
    /// before reconnecting. A stream that ends cleanly resets the wait to the minimum. Failures
    /// keep doubling it up to the maximum, e.g. min 1 s, max 30 s gives 1, 2, 4, 8, 16, 30, 30 s.
    /// </summary>
    public async Task RunAsync(
        TimeSpan minReconnectDelay,
        TimeSpan maxReconnectDelay,
        CancellationToken cancellationToken)
    {
        var delay = minReconnectDelay;
        // Raised before the first connect too, so the UI already shows the pending state
        // while the socket is only opening.
        if (!cancellationToken.IsCancellationRequested)
            _onAwaitingGrants?.Invoke();
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A grant-aware peer defers the initial model fetch until the connection's first
                // grants frame arrives; an event-only peer (onGrants == null) fetches right away.
                var awaitingGrants = _onGrants is not null;
                if (!awaitingGrants)
                    await _onModelChange(cancellationToken).ConfigureAwait(false);
                // A fresh parser per connection, so a half-read event from a dropped socket is
                // never joined to lines of the next stream.
                var parser = new SseEventParser();
                await foreach (var rawLine in _openStream(_lastEventId, cancellationToken)
                                                  .WithCancellation(cancellationToken)
                                                  .ConfigureAwait(false))
                {
                    // Lines that do not yield an event are skipped.
                    if (parser.Feed(rawLine) is not { } sseEvent) continue;
                    // Remember the id before delivering: a failing handler must still resume past it.
                    if (sseEvent.Id is not null) _lastEventId = sseEvent.Id;
                    if (sseEvent.EventName == "grants" && _onGrants is not null)
                    {
                        // A malformed frame throws, which tears the connection down.
                        _onGrants(GrantsFrames.Parse(sseEvent.Data));
                        if (awaitingGrants)
                        {
                            awaitingGrants = false;
                            // Release the handshake: run the fetch deferred while awaiting grants.
                            await _onModelChange(cancellationToken).ConfigureAwait(false);
                        }
                        continue;
                    }
                    if (!SseEventParser.IsModelChange(sseEvent)) continue;
                    // On a grant-aware peer an invalidation before the first grants frame is a
                    // protocol error. Throwing drops the connection and it reconnects after the
                    // delay.
                    if (awaitingGrants)
                        throw new FormatException("Model invalidation arrived before the grants handshake");
                    await _onModelChange(cancellationToken).ConfigureAwait(false);
                }
                // A clean end without a handshake is reported through onError. Because this
                // throws, the delay is not reset to the minimum.
                if (awaitingGrants)
                    throw new FormatException("SSE stream ended before the grants handshake");
                delay = minReconnectDelay;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only this peer's own token ends the loop; any other cancellation is reported as
                // an error and the peer reconnects.
                return;
            }
            catch (Exception exc)
            {
                _onError?.Invoke(exc);
            }
            finally
            {
                // Signalled before the reconnect delay, so the next connection has to repeat the
                // grants handshake. Skipped on cancellation.
                if (!cancellationToken.IsCancellationRequested)
                    _onAwaitingGrants?.Invoke();
            }

            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            var backoff = Math.Min(maxReconnectDelay.TotalMilliseconds, delay.TotalMilliseconds * 2);
            // The Math.Max keeps the wait at or above the minimum even when the maximum is set
            // below it.
            delay = TimeSpan.FromMilliseconds(Math.Max(minReconnectDelay.TotalMilliseconds, backoff));
        }
    }
}
