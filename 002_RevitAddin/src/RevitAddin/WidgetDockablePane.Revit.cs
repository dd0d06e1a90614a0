using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Document = Autodesk.Revit.DB.Document;

namespace RevitAddin;

public sealed partial class WidgetDockablePane
{
    /// <summary>
    /// Consumes any message that carries an incarnation, so such a message never reaches the
    /// bridge. A stale incarnation passes null, and the request is logged and dropped.
    /// </summary>
    private bool TryHandleAcceptSavedChanges(string raw)
    {
        var incarnation = AcceptSavedChangesMessage.DocumentIncarnationOf(raw);
        if (incarnation is null) return false;
        RequestAcceptSavedChanges(
            _projectContextActivation.IsCurrentDocument(incarnation) ? _attachedDocument : null);
        return true;
    }

    private void RequestAcceptSavedChanges(Document? paused)
    {
        // No document, an invalid document, or no listener: the request is ignored.
        var listener = paused is { IsValidObject: true } ? App.CurrentReverseListener : null;
        if (listener is null)
        {
            _log.Warning("[hold] accepting the model as it is now was ignored: the paused model is not the pane's model now");
            return;
        }
        // ADR-149: the listener accepts the paused model as it is now, then any pending forward apply runs.
        // Still on the main thread: a Revit API call belongs on the API thread for this DB.
        listener.RequestAcceptSavedChanges(paused);
        // Once the model is accepted, any forward apply that was waiting runs.
        App.RequestForwardApplyIfPending?.Invoke();
    }

    private void CaptureRevitMainWindow()
    {
        // Captured once; later calls keep the first handle.
        if (App.RevitMainWindowHandle != System.IntPtr.Zero) return;

        var resolved = Autodesk.Windows.ComponentManager.ApplicationWindow;
        // GA_ROOT (2) asks GetAncestor for the root window above the pane's own HWND. This is used
        // when ComponentManager reports no window.
        if (resolved == System.IntPtr.Zero && PresentationSource.FromVisual(_root) is System.Windows.Interop.HwndSource host)
            resolved = GetAncestor(host.Handle, GA_ROOT);
        // Left unset when neither source yields a window, so the forward-apply wake stays off.
        if (resolved == System.IntPtr.Zero)
        {
            _log.Warning("[apply] could not resolve Revit's main window yet; forward-apply wake disabled until re-attach");
            return;
        }
        App.RevitMainWindowHandle = resolved;
        _log.Information("[apply] captured Revit main window 0x{Hwnd:X} for the forward-apply message-loop wake",
            resolved.ToInt64());
    }

    private const uint GA_ROOT = 2;

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    private void StartForwardSync(SessionCreated session)
    {
        // One peer per pane: the old one is cancelled before the new token exists.
        StopSsePeer();

        var peerCts = new CancellationTokenSource();
        var ct = peerCts.Token;
        var client = _serviceClient!;
        // The authority object Revit's listener checks each event against —
        // the one document this document's SSE may deliver (ADR-109), or the reconnect catch-up would carry
        // one document's model into a switch's new document forever.
        var service = _http.BaseAddress
            ?? throw new InvalidOperationException("The SSE client has no service origin.");
        var guard = App.CurrentGuard
            ?? throw new InvalidOperationException("The add-in has no operation guard.");
        // The field and AwaitGrants change together under the lock, so an old peer's callback that
        // takes the lock afterwards fails the reference check.
        lock (_ssePeerSync)
        {
            _ssePeerCts = peerCts;
            guard.AwaitGrants(); // a fresh owner starts with zero grants
        }
        // The catch-up is bound to this peer's token, so cancelling the peer also ends the
        // catch-ups it started.
        _resumeCatchUp = () => _ = ApplyLatestModelAsync(client, session, ct);
        App.ForwardCatchUp = () => _resumeCatchUp?.Invoke() ?? Task.CompletedTask;

        var peer = new SseModelPeer(
            openStream: (lastEventId, token) =>
                client.StreamLinesAsync(session.SessionId, session.SessionToken, lastEventId, SseReadTimeout, token),
            onModelChange: token => ApplyLatestModelAsync(client, session, token),
            onError: failure =>
            {
                _log.Warning(failure, "SSE event-peer stream iteration failed (reconnecting)");
                // Only the current, uncancelled peer may report the connection lost.
                lock (_ssePeerSync)
                {
                    if (ReferenceEquals(_ssePeerCts, peerCts) && !ct.IsCancellationRequested)
                        guard.ReportConnectionLost();
                }
            },
            onGrants: frame =>
            {
                bool resend;
                lock (_ssePeerSync)
                {
                    // Cancellation can land between the token read and this
                    // callback. Without the re-check a cancelled connection's
                    // grants would drive the new session's guard.
                    if (!ReferenceEquals(_ssePeerCts, peerCts) || ct.IsCancellationRequested)
                    {
                        return;
                    }

                    _log.Information("Server build {Version} ({Revision})", frame.ServerVersion, frame.ServerRevision);
                    var serverMatches = WireSchemaGate.Matches(frame.WireSchemaSha256);
                    guard.ReceiveGrants(admitSynchronization: serverMatches);
                    // Logged once per sustained mismatch; a matching frame re-arms the log.
                    if (!serverMatches
                        && Interlocked.Exchange(ref _wireSchemaMismatchLogged, 1) == 0)
                    {
                        _log.Error(
                            "[wire] schema mismatch: add-in {ClientSchema}, server {ServerSchema}; synchronization is paused",
                            WireSchemaGate.ClientSchemaSha256, frame.WireSchemaSha256);
                    }
                    else if (serverMatches)
                    {
                        Interlocked.Exchange(ref _wireSchemaMismatchLogged, 0);
                    }

                    // The connected payload is the one place the add-in learns Revit's
                    // buy-credits target.
                    Volatile.Write(ref _buyCreditsUrl, frame.BuyCreditsUrl);
                    App.Host?.OfferPayload(new RevitAddin.Update.PayloadOffer(
                        service, session.SessionToken, frame.AddinPayloadSha256, frame.ClientUpdateUrl, !serverMatches));
                    resend = serverMatches;
                }
                // Resent outside the lock, so the resend does not hold _ssePeerSync, which the
                // log-tail relay thread also takes.
                if (resend)
                {
                    var sender = App.CurrentSender;
                    if (sender is null) return;
                    sender.ResendRetained();
                }
            },
            onAwaitingGrants: () =>
            {
                // A stream that ends without being cancelled returns the guard to awaiting grants
                // until the next connection's frame.
                lock (_ssePeerSync)
                {
                    if (ReferenceEquals(_ssePeerCts, peerCts) && !ct.IsCancellationRequested)
                        guard.AwaitGrants();
                }
            });
        // All SSE traffic lives in the peer; the timers do OUTBOUND work only.
        _ = Task.Run(() => peer.RunAsync(SseMinReconnect, SseMaxReconnect, ct), ct);
        _log.Information("Forward sync started (SSE event-peer) for add-in-owned session {Session}", session.SessionId);
    }

    /// <summary>
    /// Idempotent. The buy-credits target is cleared under the same lock, so no billing link
    /// outlives its stream.
    /// </summary>
    private void StopSsePeer()
    {
        lock (_ssePeerSync)
        {
            _ssePeerCts?.Cancel();
            _ssePeerCts?.Dispose();
            _ssePeerCts = null;
            Volatile.Write(ref _buyCreditsUrl, null);
        }
    }

    /// <summary>
    /// Runs on pool threads after the first await (ConfigureAwait(false)), including the applier
    /// call.
    /// </summary>
    private async Task ApplyLatestModelAsync(
        ServiceClient client,
        SessionCreated session,
        CancellationToken ct)
    {
        // Shape-unknown: a Halt does not cancel this stream, so every apply path checks the guard first
        // (ADR-088). A stream whose own grants never arrived leaves the guard awaiting grants and owns the
        // legacy posture — never a grantless apply.
        var guard = App.CurrentGuard;
        // A halted guard skips the apply entirely. A Resume, a Reconnect or a new grants frame
        // leads to another catch-up.
        if (guard is not null && guard.IsHalted)
        {
            _log.Information(
                "[sse] model change NOT applied — forward-sync {State} (paused={Paused}, awaitingGrants={AwaitingGrants}); " +
                "holds until a Resume, a Reconnect, or this connection's grants frame",
                guard.State, guard.IsPaused, guard.IsAwaitingGrants);
            return;
        }

        var sender = App.CurrentSender;
        // Retained edits finish resending before the model is read.
        if (sender is not null)
            await sender.WhenResendSettledAsync(ct).ConfigureAwait(false);

        var model = await _modelReader
            .ReadAsync(client, session.SessionId, session.SessionToken, ct)
            .ConfigureAwait(false);
        // A peer cancelled during the read applies nothing.
        ct.ThrowIfCancellationRequested();
        _applier.OnModelChanged(model);


        // Refresh the inferred-connection edges after each model change.
        var overlay = App.InferredConnections;
        // The inferred-connection overlay is redrawn only when the fetch reports new edges.
        if (overlay is not null
            && await InferredConnectionsEdgeFetch.FetchIntoAsync(
                    client, session.SessionId, session.SessionToken, overlay,
                    (failure, message) => _log.Warning(failure, "{Message}", message), ct)
                .ConfigureAwait(false))
        {
            App.InferredConnectionsApplier?.Refresh();
        }
    }

    private void ShowError(string message)
    {
        // Replaces everything, the WebView2 included, with the message.
        _root.Children.Clear();
        _root.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12)
        });
    }
}
