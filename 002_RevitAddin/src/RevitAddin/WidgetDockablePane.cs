using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RevitAddin.Loader;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Document = Autodesk.Revit.DB.Document;
using Grid = System.Windows.Controls.Grid;

namespace RevitAddin;

public sealed partial class WidgetDockablePane : IDisposable
{
    /// <summary>
    /// Set by ResolveProjectTarget when Revit reports the document connected to its central model.
    /// While it is true, OnWidgetSessionEstablished ends any reported session instead of wiring it,
    /// and ResyncBindingState does nothing.
    /// </summary>
    private bool _postedConnectedToCentral;

    public const string PaneTitle = "Lanlafen AI";

    private readonly Grid _root = new();
    private readonly WebView2 _webView = new();
    /// <summary>
    /// Not readonly: RepointIfServiceMoved swaps in a client for the moved origin. Read _http fresh
    /// at each use rather than holding it across awaits. Dispose disposes only the client current
    /// at that moment.
    /// </summary>
    private System.Net.Http.HttpClient _http = RequestTimeouts.CreateClient(null);
    private readonly HostBridge _bridge;
    private readonly RevitFamilyQueryHandler _familyHandler;
    private readonly RevitFamilyTypePreviewHandler _familyTypePreviewHandler;
    private readonly Serilog.ILogger _log;
    private RevitAddin.Core.NativeOperationHoldNotice? _lastLoggedOperationHold;
    private bool _initStarted;
    private readonly RevitForwardApplier _applier;
    private readonly IncrementalModelReader _modelReader;
    private readonly ForwardApplyCoordinator _coordinator;
    private ServiceClient? _serviceClient;

    // Keeps SSE stream read tasks off a hot retry loop.
    private static readonly TimeSpan SseReadTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Backoff bounds passed to SseModelPeer.RunAsync. Reconnects wait at least 1 s and at most 30
    /// s.
    /// </summary>
    private static readonly TimeSpan SseMinReconnect = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SseMaxReconnect = TimeSpan.FromSeconds(30);

    // The one active widget-session SSE peer and its cancellation (cancelled on
    // document switch / re-attach / close / Reload). Guarded by _ssePeerSync: the
    // log-tail relay thread reads the current peer's buy-credits target.
    private readonly object _ssePeerSync = new();
    /// <summary>
    /// Replaced only under _ssePeerSync. Each peer callback compares its own CTS to this field by
    /// reference, so late frames from a superseded peer are ignored.
    /// </summary>
    private CancellationTokenSource? _ssePeerCts;
    private Func<Task>? _resumeCatchUp; // reconnect catch-up, kept for the global-resume trip (ADR-109 addendum 2)
    /// <summary>
    /// Holds 0 or 1 and is flipped with Interlocked.Exchange. The first mismatching frame sets it
    /// and the next matching frame clears it, so one mismatch logs once.
    /// </summary>
    private int _wireSchemaMismatchLogged; // log the wire-schema mismatch once per sustained mismatch, not every frame

    private readonly BindingLedger _ledger;
    private readonly RevitImportTrigger _importTrigger;
    /// <summary>
    /// Issues the document incarnation stamped on native messages. IsCurrentDocument checks drop
    /// replies that arrive after a switch.
    /// </summary>
    private readonly ProjectContextActivationState _projectContextActivation = new();
    private readonly HostConfigRegistration _hostConfigRegistration = new();
    private readonly WidgetPageLoad _widgetPage = new();
    private readonly RevitProjectAttacher _attacher;
    private readonly RevitFamilyLibrarySweep _familyLibrarySweep;
    private readonly RevitProjectUnitsPublisher _projectUnitsPublisher;
    /// <summary>
    /// Cancels the activation running in OnWidgetSessionEstablished. It is created there and
    /// cancelled by ResetProjectContextActivation.
    /// </summary>
    private CancellationTokenSource? _projectContextCts;
    /// <summary>
    /// The save-invariant key of the attached document. Null means no document is attached, and
    /// session reports are refused while it is null.
    /// </summary>
    private string? _projectContextDocumentId;

    private CoreWebView2? _core;
    private CoreWebView2Environment? _environment;
    private IDraftPreviewSurface? _previewSurface;
    /// <summary>
    /// Set while OpenPreviewWindowAsync awaits. A second popup request during that time is
    /// swallowed instead of opening a second preview.
    /// </summary>
    private bool _previewWindowOpening;

    // The billing page the current service session's connected payload named (see BillingLinkPolicy); null
    // while no session stream is running.
    private string? _buyCreditsUrl;
    private Border? _externalPageNotice; // the one inline banner from a failed open (see ShowExternalPageNotice)

    private AddinConfig? _config;
    private HostDocumentConfig? _hostDocumentConfig;

    /// <summary>
    /// May still hold a closed Document until teardown runs, so every comparison also checks
    /// IsValidObject.
    /// </summary>
    private Document? _attachedDocument;
    private string? _currentProjectId;
    private string? _attachedDocKey;
    // True while the pane shows its disconnected/reconnect banner (no published session) instead of the chat
    // input. A substantive stamp edit (ADR-090) flips the banner; the Manage Project Settings forms
    // re-attach only when this flips, not per PropertyChanged.
    private bool _postedReconnectCard;
    /// <summary>
    /// _attaching makes AttachActiveDocumentAsync single-flight. A call that arrives mid-attach
    /// only sets _reattachPending, and the running loop makes one more pass instead of starting a
    /// second attach.
    /// </summary>
    private bool _attaching;
    private bool _reattachPending;

    public System.Windows.FrameworkElement Root => _root;

    private bool _disposed;
    private RevitAddin.Core.ExternalSignInController? _externalSignIn;

    // Store whose SSE indexes match service confirmation ids.
    private RevitAddin.Core.PendingModelRequests? _pendingModelStore;
    /// <summary>
    /// One-second debounce for recovery snapshots. It is created on the first bind and reused
    /// across sessions.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _pendingModelChangesTimer;
    /// <summary>
    /// Holds 0 or 1 via Interlocked. At most one dispatcher item is queued, however many Changed
    /// events fire before it runs.
    /// </summary>
    private int _pendingModelChangesTickQueued;
    /// <summary>
    /// The document that App.CurrentNativeHold describes. ObserveNativeHold carries the previous
    /// state forward only when the next report is for this same document.
    /// </summary>
    private Document? _nativeHoldDocument;

    public WidgetDockablePane(HostBridge bridge, Serilog.ILogger log, RevitForwardApplier applier,
        ForwardApplyCoordinator coordinator, RevitFamilyQueryHandler familyHandler,
        RevitFamilyTypePreviewHandler familyTypePreviewHandler, BindingLedger ledger, RevitImportTrigger importTrigger, RevitProjectAttacher attacher,
        RevitFamilyLibrarySweep familyLibrarySweep, RevitProjectUnitsPublisher projectUnitsPublisher)
    {
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _familyHandler = familyHandler ?? throw new ArgumentNullException(nameof(familyHandler));
        _familyTypePreviewHandler = familyTypePreviewHandler ?? throw new ArgumentNullException(nameof(familyTypePreviewHandler));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _applier = applier ?? throw new ArgumentNullException(nameof(applier));
        // Built here rather than injected; its progress and failures go to this pane's log.
        _modelReader = new IncrementalModelReader(
            message => _log.Information("{Message}", message),
            (failure, message) => _log.Warning(failure, "{Message}", message));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _importTrigger = importTrigger ?? throw new ArgumentNullException(nameof(importTrigger));
        _attacher = attacher ?? throw new ArgumentNullException(nameof(attacher));
        _familyLibrarySweep = familyLibrarySweep ?? throw new ArgumentNullException(nameof(familyLibrarySweep));
        _projectUnitsPublisher = projectUnitsPublisher ?? throw new ArgumentNullException(nameof(projectUnitsPublisher));
        // Publisher callbacks may arrive off the UI thread, so each is marshalled to the
        // WebView2's dispatcher. The read-error check runs again there because a later capture can
        // clear the error before the item runs.
        _projectUnitsPublisher.OnReadFailed = (sessionId, documentId, detail) =>
            _webView.Dispatcher.InvokeAsync(() =>
            {
                if (_projectUnitsPublisher.HasCurrentReadError(sessionId, documentId, detail))
                    PostProjectContextError(sessionId, documentId, detail);
            });
        // Logged on the raising thread; only the refusal post is marshalled.
        _projectUnitsPublisher.OnRefused = (sessionId, documentId, detail) =>
        {
            _log.Warning("[project-units] the service refused this document's Project Units ({Detail}); " +
                         "chat stays blocked until the next observation", detail);
            _webView.Dispatcher.InvokeAsync(() => PostProjectContextRefused(sessionId, documentId, detail));
        };
        // Posts ready only if this session and document are still the healthy pair when the
        // dispatcher item runs. A superseded publish posts nothing.
        _projectUnitsPublisher.OnPublished = (sessionId, documentId) =>
            _webView.Dispatcher.InvokeAsync(() =>
            {
                if (_projectUnitsPublisher.IsCurrentHealthy(sessionId, documentId))
                    PostProjectContextReady(sessionId, documentId);
            });

        // Row 0 (Auto) holds the owned inline banners at their natural height; row 1 (Star) holds the WebView2
        // and keeps whatever the host allocates (ADR-092 H3).
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row takes all remaining height, so a banner added to row 0 pushes the WebView2
        // down instead of overlaying it.
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Connection-state edges drive the service-backed widget-session lifecycle: pause
        // forward-sync on connection loss so a split/disconnect doesn't spin reconnecting to a
        // dead session (and so a new session can replace the lost generation), and reconnect
        // without an artificial limit until the service returns.
        App.CurrentGuard?.StateChanged += transition =>
        {
            // Runs on whatever thread raises StateChanged, so UI work below is dispatched. The
            // handler is attached only if a guard exists when the pane is constructed.
            if (transition.IsReconnect)
            {
                // Dispatched so the webview is on its UI thread.
                // re-attach to the CURRENT active doc
                // (not the stale per-doc key) then reconcile to the live model.
                // The runtime owns retry cadence when the service recovers; a fresh pane must render the open
                // model without waiting for the next user edit.
                _ = _webView.Dispatcher.InvokeAsync<Task>(async () =>
                {
                    // Attach first, then reconcile, so the reconcile sees the document the
                    // re-attach chose. AttachActiveDocumentAsync catches its own failures, so the
                    // reconcile still runs after a failed attach.
                    await AttachActiveDocumentAsync().ConfigureAwait(true);
                    App.CurrentReverseListener?.RequestReconcile();
                });
            }
            else if (transition.IsResume)
            {
                // ADR-109 addendum 2: on a GLOBAL resume drain anything a connection loss stranded (held
                // forward-sync, held reverse read, retained outbound resent) directly — the browser's
                // gated-outcalls release and the held reverse read both ride events whose delivery is
                // not guaranteed; this trip must never depend on one firing.
                App.CurrentSender?.ResendRetained();
                // The reconnect catch-up too: a forward push committed while the pane was disconnected would
                // otherwise stay unrendered until something else touched the model.
                _resumeCatchUp?.Invoke();
            }
        };

        // The WebView2 sits in the star row; row 0 stays free for the banners that
        // ShowExternalPageNotice adds.
        Grid.SetRow(_webView, 1);
        _root.Children.Add(_webView);
        // Loaded can fire again when the pane is re-docked or shown. OnLoaded initializes only the
        // first time.
        _webView.Loaded += OnLoaded;
    }

    /// <summary>
    /// Routing order: the billing, agreement and video link policies send their pages to the system
    /// browser. Anything else must pass the preview policy for the current session origin. Every
    /// path sets Handled, so WebView2 never opens its own default popup.
    /// </summary>
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // The buy-credits target is written by the SSE thread, hence the volatile read. It is null
        // while no session stream is running.
        if (RevitAddin.Core.BillingLinkPolicy.SystemBrowserTarget(e.Uri,
                Volatile.Read(ref _buyCreditsUrl)) is { } billing)
        {
            e.Handled = true;
            OpenInSystemBrowser(billing, RevitAddin.Core.BillingLinkPolicy.CouldNotOpenNotice(billing));
            return;
        }

        if (RevitAddin.Core.AgreementLinkPolicy.SystemBrowserTarget(e.Uri) is { } agreement)
        {
            e.Handled = true;
            OpenInSystemBrowser(agreement, RevitAddin.Core.AgreementLinkPolicy.CouldNotOpenNotice(agreement));
            return;
        }

        if (RevitAddin.Core.VideoLinkPolicy.SystemBrowserTarget(e.Uri) is { } video)
        {
            e.Handled = true;
            OpenInSystemBrowser(video, RevitAddin.Core.VideoLinkPolicy.CouldNotOpenNotice(video));
            return;
        }

        // Preview interface (ADR-125): the hosted site opens the preview as its OWN native floating
        // window (own WebView2 from the same environment) instead of navigating the visible page away.
        var serviceOrigin = ServiceOrigin.SessionOrigin(_config?.BaseUrl, _core?.Source);
        // The origin is derived from the configured base URL and the page's current source, so a
        // repointed or navigated page is judged by where it actually is.
        if (!PreviewWindowPolicy.IsAllowed(e.Uri, serviceOrigin))
        {
            e.Handled = true; // opens nothing
            _log.Warning("Refused a new window at {Uri}: not allowed for session origin {SessionOrigin}.",
                e.Uri, serviceOrigin ?? "<none>");
            return;
        }

        // _environment is set only once InitializeAsync's WebView2 is ready. A popup that arrives
        // earlier has no environment to share.
        if (_environment is null)
        {
            e.Handled = true;
            _log.Warning("Refused a new window: the WebView2 environment is not ready.");
            return;
        }

        if (_previewWindowOpening)
        {
            e.Handled = true; // the preview window is already opening
            return;
        }

        // Handled is set before taking the deferral. The deferral holds the request open while the
        // preview's WebView2 starts, and NewWindow must be assigned before the deferral completes.
        e.Handled = true;
        _previewWindowOpening = true;
        var deferral = e.GetDeferral();
        // Not awaited, because the handler must return to WebView2. OpenPreviewWindowAsync catches
        // its own failures and always completes the deferral.
        _ = OpenPreviewWindowAsync(e, deferral);
    }

    /// <summary>
    /// UseShellExecute is what hands a URL to the default browser; without it, Process.Start would
    /// try to run the URL as a program. The returned Process is disposed at once and the browser
    /// keeps running. Only the two exception types raised for a missing or broken handler are
    /// caught.
    /// </summary>
    private void OpenInSystemBrowser(Uri page, string failureNotice)
    {
        try
        {
            _log.Information("Opening page {Uri} in the system browser.", page);
            using var opened = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception failure) when (failure is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _log.Warning(failure, "Could not open page {Uri} in the system browser.", page);
            ShowExternalPageNotice(failureNotice);
        }
    }

    /// <remarks>
    /// `Process.Start` can throw after the window has claimed a success — no default browser, a broken browser
    /// association, or a browser that isn't on the path. This pane has nowhere else to put the words, so it
    /// gets one inline banner at row 0: dismissible, and replaced rather than stacked by a second failure.
    /// ADR-146: only the failure surfaces — a SUCCESSFUL open gets no console chrome.
    /// </remarks>
    private void ShowExternalPageNotice(string failureNotice)
    {
        // At most one notice is shown: an older one is removed before the new one is added.
        var previous = _externalPageNotice;
        if (previous is not null) _root.Children.Remove(previous);

        // A TextBox, not the TextBlock the sibling banners use: its own glyph stops the caret measuring half
        // a line too high, which clipped the descenders of every long failure sentence. Read-only, borderless
        // and transparent, it stays one line of the same font and selectable text.
        var message = new System.Windows.Controls.TextBox
        {
            Text = failureNotice,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        // Resource references follow the Windows info colours, even if the theme changes while the
        // banner is up.
        message.SetResourceReference(Control.ForegroundProperty, System.Windows.SystemColors.InfoTextBrushKey);

        // Docked right and added before the message, so LastChildFill gives the text the rest of
        // the row.
        var close = new Button { Content = "Close", Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(close, Dock.Right);
        var row = new DockPanel { LastChildFill = true };
        row.Children.Add(close);
        row.Children.Add(message);

        var notice = new Border { Padding = new Thickness(8, 6, 8, 6), Child = row };
        notice.SetResourceReference(Border.BackgroundProperty, System.Windows.SystemColors.InfoBrushKey);
        close.Click += (_, _) =>
        {
            _root.Children.Remove(notice);
            // Clears the field only if it still names this notice, so a stale close handler never
            // forgets a newer banner.
            if (ReferenceEquals(_externalPageNotice, notice)) _externalPageNotice = null;
        };

        Grid.SetRow(notice, 0);
        _root.Children.Add(notice);
        _externalPageNotice = notice;
    }

    /// <summary>
    /// Runs on the UI thread from NewWindowRequested. Whatever happens, the finally clears the
    /// opening flag and completes the deferral, so a failure cannot leave the popup request pending
    /// or block the next preview.
    /// </summary>
    private async Task OpenPreviewWindowAsync(CoreWebView2NewWindowRequestedEventArgs e, CoreWebView2Deferral deferral)
    {
        var view = new WebView2();
        try
        {
            // Revit view tab when verified, else its own window.
            var surface = _previewSurface ?? CreatePreviewSurface(allowTab: true);
            // An existing surface is reused. Only a Revit view tab that fails to show falls back,
            // to a floating window with a fresh WebView2.
            try
            {
                surface.Show(view);
            }
            catch (Exception tabFailure) when (surface is RevitViewTabSurface)
            {
                _log.Warning(tabFailure,
                    "[preview] The Draft Preview tab could not be shown; opening its own window.");
                surface.Close();
                // A new WebView2 is needed because the first one was handed to the failed tab
                // surface.
                view = new WebView2();
                surface = CreatePreviewSurface(allowTab: false);
                surface.Show(view);
            }
            // The shared environment keeps the preview on the pane's browser profile.
            await view.EnsureCoreWebView2Async(_environment);
            // The surface can close or be replaced while the WebView2 starts. In that case
            // NewWindow stays unset and the request completes with no window attached.
            if (!ReferenceEquals(_previewSurface, surface) || view.CoreWebView2 is null) return;
            // The preview gets the same context-menu setting as the pane.
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            e.NewWindow = view.CoreWebView2;
            _log.Information("Native Draft Preview WebView2 attached to its popup request.");
        }
        catch (Exception ex)
        {
            // Closes whatever surface is current, which may be the one this attempt created.
            _previewSurface?.Close();
            view.Dispose();
            _log.Error(ex, "Could not open the Draft Preview.");
        }
        finally
        {
            _previewWindowOpening = false;
            deferral.Complete();
        }
    }

    private IDraftPreviewSurface CreatePreviewSurface(bool allowTab)
    {
        // A tab is tried only when allowed and when TryCreate returns one; otherwise a floating
        // window is titled from the pane title.
        IDraftPreviewSurface? surface = allowTab
            ? RevitViewTabSurface.TryCreate(App.RevitMainWindowHandle, _log)
            : null;
        surface ??= new FloatingWindowSurface(
            PreviewWindowPolicy.TitleFor(PaneTitle));
        surface.Closed += () =>
        {
            // Clears the field only if it still holds this surface, so an old surface closing late
            // never drops a newer one.
            if (ReferenceEquals(_previewSurface, surface)) _previewSurface = null;
        };
        _previewSurface = surface;
        _log.Information("Opening the Draft Preview in {Surface}.", surface.GetType().Name);
        return surface;
    }

    /// <summary>
    /// Idempotent. The callbacks that feed the WebView2 are detached, and the SSE peer and
    /// activation are cancelled, before the WebView2 is disposed; the HttpClient goes last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _externalSignIn?.Dispose();
        _externalSignIn = null;

        // Only while this pane holds the slot — a disposed browser
        // must not swallow tours another open pane could answer.
        if (App.PostProductTourToWidget == (Action)PostProductTour)
        {
            App.PostProductTourToWidget = null;
            App.ProductTourPush.WidgetNotListening();
        }
        // Delegate equality compares target and method, so this matches the handler
        // InitializeAsync assigned. A slot that a newer pane has since taken is left alone; the
        // product-tour check above works the same way.
        if (App.PaneDocumentSavedStateChanged == OnDocumentSavedStateChanged)
            App.PaneDocumentSavedStateChanged = null;

        if (_pendingModelStore is not null)
        {
            _pendingModelStore.Changed -= OnPendingModelChangesChanged;
            _pendingModelStore = null;
        }

        // Cancels the stream and clears the buy-credits target, so no further grants or catch-ups
        // run for this pane.
        StopSsePeer();
        _resumeCatchUp = null;
        _projectContextCts?.Cancel();
        _projectContextCts?.Dispose();
        _projectContextCts = null;

        // Detached so a later Loaded event cannot start initialization on a disposed pane.
        _webView.Loaded -= OnLoaded;
        if (_core is not null)
        {
            _core.NavigationStarting -= OnExternalSignInNavigation;
            _core.NavigationStarting -= OnWidgetNavigationStarting;
            _core.NavigationCompleted -= OnWidgetNavigationCompleted;
            _core.WebMessageReceived -= OnWebMessageReceived;
            _core.NewWindowRequested -= OnNewWindowRequested;
            _core = null;
        }
        _previewSurface?.Close();
        _familyHandler.PostToWidget = null;
        _familyTypePreviewHandler.Previews.PostToWidget = null;

        _root.Children.Remove(_webView);
        // Disposed after removal from the visual tree and after its CoreWebView2 handlers are
        // detached.
        _webView.Dispose();
        _http.Dispose();
    }

    /// <summary>
    /// async void, so every failure must be caught here. _initStarted is set before the first
    /// await, so a Loaded raised during initialization, or after it fails, does not retry.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initStarted)
            return;
        _initStarted = true;

        if (!App.ShouldInitializeWidgetPane)
        {
            _log.Information("[verifier] API-only startup: automatic widget initialization is off");
            ShowError("Lanlafen AI chat is off for this verifier run (API-only). Unset FENNORA_VERIFIER_WIDGET (it turns the pane off) and restart Revit to use the chat pane.");
            return;
        }

        try
        {
            await InitializeAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "WebView2 dockable-pane initialization failed");
            // The HResult lets the profile helper word runtime and profile failures specifically.
            var message = PaneBrowserProfile.FailureMessage(ex.HResult, ex.Message);
            ShowError(message);
            // A modal now could dismiss itself into API-only mode and start bootstrap before the operator
            // sees the blank widget. The dialog and inline panel present the same quiesced state.
            if (!App.VerifierModeEnabled)
            {
                System.Windows.MessageBox.Show(
                    message,
                    PaneTitle, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// The saved-state payload for the current incarnation and document id, recomputed on each
    /// call.
    /// </summary>
    private string CachedDocumentSavedStateJson()
        => CaptureDocumentSavedState().PayloadJson;

    private DocumentSavedStatePush CaptureDocumentSavedState()
        => DocumentSavedStatePush.Capture(
            App.DocumentSavedStates,
            _projectContextActivation.DocumentIncarnation,
            _projectContextDocumentId,
            "revit");

    private void OnDocumentSavedStateChanged(string documentKey)
    {
        // Saved-state changes arrive for any open document; only the one this pane's context
        // tracks is pushed.
        if (documentKey == _projectContextDocumentId)
        {
            // Dispatched because the notification can come from outside the UI thread.
            _ = _root.Dispatcher.InvokeAsync(PostDocumentSavedState);
        }
    }

    /// <summary>
    /// Fire-and-forget. A failed push is only logged, and a missing CoreWebView2 skips the push
    /// entirely.
    /// </summary>
    private async void PostDocumentSavedState()
    {
        if (_core is null) return;
        try
        {
            await PushDocumentSavedStateAsync(CaptureDocumentSavedState()).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Document saved-state push failed");
        }
    }

    /// <summary>
    /// The page script is updated before the live post, so a reload shows the same state. The post
    /// is then dropped if the document or incarnation moved during the await.
    /// </summary>
    private async Task PushDocumentSavedStateAsync(DocumentSavedStatePush push)
    {
        if (await InstallDocumentSavedStateAsync(push.PayloadJson).ConfigureAwait(true) &&
            push.IsCurrent(
                App.DocumentSavedStates,
                _projectContextActivation.DocumentIncarnation,
                _projectContextDocumentId))
        {
            PostToTrustedWidget(_core!, push.MessageJson);
        }
    }

    /// <summary>
    /// With no host config yet there is nothing to update, so the push counts as installed.
    /// </summary>
    private Task<bool> InstallDocumentSavedStateAsync(string savedStateJson)
    {
        var current = _hostDocumentConfig;
        return current is null
            ? Task.FromResult(true)
            : InstallHostConfigAsync(current with { SavedStateJson = savedStateJson });
    }

    private void InitializeExternalSignIn(CoreWebView2 core, AddinConfig config)
    {
        _externalSignIn = new RevitAddin.Core.ExternalSignInController(
            config.BaseUrl,
            new RevitAddin.Core.ExternalSignInActions(
                json => PostToTrustedWidget(core, json),
                target =>
                {
                    using var opened = System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                },
                target => core.Navigate(target.AbsoluteUri),
                ShowExternalPageNotice,
                message => _log.Warning("{Message}", message))
        );
        // Attached alongside OnWidgetNavigationStarting; both handlers run for every navigation of
        // the pane.
        core.NavigationStarting += OnExternalSignInNavigation;
    }

    private void OnExternalSignInNavigation(object? sender, CoreWebView2NavigationStartingEventArgs navigation)
    {
        // BaseAddress is read at each navigation because a sign-in repoint can replace _http.
        if (_externalSignIn?.RefuseNavigation(navigation.Uri, _http.BaseAddress) is true)
            navigation.Cancel = true;
    }

    private bool TryHandleExternalSignIn(BridgeEnvelope request, string? source)
        => _externalSignIn?.Handle(request, source, _core?.Source, _http.BaseAddress) is true;

    /// <summary>
    /// The WebView2, its handlers and every App callback slot are in place before the final attach
    /// navigates, so messages from the first page load find a handler.
    /// </summary>
    private async Task InitializeAsync()
    {
        AddinConfig config;
        try
        {
            // A missing or invalid config ends initialization with the inline error, and no
            // WebView2 is created.
            config = AddinConfig.Load().Validate();
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Add-in config missing/invalid");
            ShowError(
                "Add-in not configured. Create %APPDATA%\\FennoRa\\revit-addin\\config.json " +
                "with { \"baseUrl\" }.\n\n" + ex.Message);
            return;
        }

        // The profile folder depends on the extra browser arguments as well as the local
        // application data path. CreateDirectory does nothing when the folder already exists.
        var browserFolder = PaneBrowserProfile.UserDataFolder(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Environment.GetEnvironmentVariable(PaneBrowserProfile.AdditionalArgumentsVariable));
        Directory.CreateDirectory(browserFolder);

        var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: browserFolder)
            .ConfigureAwait(true);
        await _webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
        var core = _webView.CoreWebView2!;
        // ADR-125 data point: disable right-click context menus
        // in the hosted interface BY OPERATOR INSTRUCTION (2026-08-19)
        // despite the documented text-input cargo
        // (cut/copy/paste/undo/select-all). ACCEPTED RISK: the operator
        // chose full disable after reviewing the cargo; supersede this note if
        // a future reviewer needs text-field editing.
        core.Settings.AreDefaultContextMenusEnabled = false;
        // `core` stays the widget frame's own instance — never the preview's — so a hosted preview cannot
        // post the application bridge.
        _core = core;
        _config = config;
        // Kept so the preview window's WebView2 shares this profile.
        _environment = environment; // reused for the native Draft Preview window's own WebView2
        core.NewWindowRequested += OnNewWindowRequested;
        InitializeExternalSignIn(core, config);
        // Capture the Revit main window's handle while our window tree still
        // roots it (our floating WPF window is alive here) BEFORE the forward
        // apply wake ever needs it — a later "[apply] re-do skipped" at this
        // value is the signature of Revit having minimized.
        CaptureRevitMainWindow();
        core.WebMessageReceived += OnWebMessageReceived;
        // These callbacks can be invoked off the UI thread, but CoreWebView2 must be used on the
        // thread that created it, so each post is dispatched.
        _familyHandler.PostToWidget = json => _root.Dispatcher.InvokeAsync(() => PostToTrustedWidget(core, json));
        App.PostLibraryFolderResultToWidget = json =>
            _root.Dispatcher.InvokeAsync(() => PostToTrustedWidget(core, json));
        _familyTypePreviewHandler.Previews.PostToWidget =
            json => _root.Dispatcher.InvokeAsync(() => PostToTrustedWidget(core, json));
        // Product-tour bridge: only the newest pane's callback is kept, so a
        // closed pane must not leave a dead one behind (see Dispose).
        App.PostProductTourToWidget = PostProductTour;
        core.NavigationStarting += OnWidgetNavigationStarting;
        core.NavigationCompleted += OnWidgetNavigationCompleted;
        // Highlight: the one-way push + the user's in-widget clicks are the
        // Revit-side half (the panel mocks were driving-only).
        if (App.HighlightApplier is { } highlight)
        {
            // Each overlay reports its own state after it draws. Each report becomes one message,
            // dispatched to the UI thread.
            highlight.StatePushed = (mode, count) =>
                _root.Dispatcher.InvokeAsync(() =>
                    PostToTrustedWidget(core, HighlightStateJson(mode, count)));
            highlight.ModelGroupsStatePushed = (on, groups, members) =>
                _root.Dispatcher.InvokeAsync(() =>
                    PostToTrustedWidget(core, ModelGroupsStateJson(on, groups, members)));
            highlight.ImportFindingsStatePushed = (on, shown, unplaceable) =>
                _root.Dispatcher.InvokeAsync(() =>
                    PostToTrustedWidget(core, ImportFindingsDirectiveMessage.StateJson(on, shown, unplaceable)));
            highlight.SourceFidelityOverlayStatePushed = (on, missing, extra) =>
                _root.Dispatcher.InvokeAsync(() =>
                    PostToTrustedWidget(core, SourceFidelityOverlayDirectiveMessage.StateJson(on, missing, extra)));
        }
        // Inferred connections. The late-load push mirrors the Highlight block.
        if (App.InferredConnectionsApplier is { } connections)
            connections.StatePushed = (precedents, dependents) => _ = _root.Dispatcher.InvokeAsync(() =>
                PostToTrustedWidget(core, InferredConnectionsStateMessage.Build(precedents, dependents, null)));
        // Click-to-select (S7 v28 f30.1/.12): the applier's click-resolution counts, shaped to gate honesty.
        if (App.SelectByKeysApplier is { } selection)
            selection.SelectionReported = (resolved, unresolved) =>
                _ = _root.Dispatcher.InvokeAsync(() => PostToTrustedWidget(core,
                    SelectStateMessage.Build(resolved, unresolved)));
        // Each of these App slots holds one delegate. A newer pane's InitializeAsync replaces this
        // pane's.
        App.PaneSelectionChanged = OnSelectionChanged;

        App.PaneViewActivated = OnViewActivated;
        // ADR-091: the Revit _twin_ of the service's one project-session sweep — a failed save
        // closes this document, and without this handler the pane sat dead while forward-sync spun until the
        // idle sweep fired at 30 minutes.
        App.PaneDocumentOpened = OnDocumentOpened;
        App.PaneDocumentClosing = OnDocumentClosing;
        App.PaneStampUndoneOrRedone = OnStampUndoneOrRedone;
        App.PaneDocumentKeyRenamed = OnDocumentKeyRenamed;
        App.PaneDocumentSavedStateChanged = OnDocumentSavedStateChanged;
        // Correlation nudge (App.SignalPaneReattach) so a claim-driven re-attach happens without waiting for a doc event.
        App.RequestPaneReattach = doc => _ =
            _root.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    HandleActiveDocumentChanged(doc, "DocumentOpened (attacher)");
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "RequestPaneReattach attach failed");
                }

                // Nested dispatch: the import offer and saved state post after the attach step. An
                // attach that HandleActiveDocumentChanged starts asynchronously is not awaited
                // first.
                _ = _root.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        PostImportOffer();
                        PostDocumentSavedState();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "RequestPaneReattach push failed");
                    }
                });
            });

        // Import flows: the Import... button + its post-import offer. Button-triggered
        // and explicit by design — no file watcher/scan per room invariant. ADR-121: the refresh is dispatched
        // OFF the notification — a teardown inside the original Unbind callback is the faulting re-entrant
        // shape; a deferred one is the ordinary path.
        App.RequestPaneImportOffer = () => _ = _root.Dispatcher.InvokeAsync(PostImportOffer);
        // Called for whichever document asks; PublishNativeWriteAuthority ignores any but the
        // attached one.
        App.RequestPaneWriteAuthority = PublishNativeWriteAuthority;
        App.ReportAffectedNativeEdit = (document, sessionId, names) =>
        {
            // The incarnation is taken at report time and checked again on the UI thread, so a
            // notice raised for the previous document is dropped after a switch. A report for any
            // other document posts nothing.
            var incarnation = _attachedDocument is not null && _attachedDocument.IsValidObject &&
                document.Equals(_attachedDocument)
                ? _projectContextActivation.DocumentIncarnation
                : null;
            if (incarnation is null) return;
            _ = _root.Dispatcher.InvokeAsync(() =>
            {
                if (!_projectContextActivation.IsCurrentDocument(incarnation)) return;
                PostToTrustedWidget(_core, JsonSerializer.Serialize(new
                {
                    type = "native_edit_notice",
                    documentIncarnation = incarnation,
                    sessionId,
                    affectedNames = names,
                }));
            });
        };
        App.ReportNativeOperationHold = (document, notice) =>
        {
            // Logged only when the notice differs from the last one, so repeated identical holds
            // do not flood the log. A null notice clears the hold.
            if (notice is not null && notice != _lastLoggedOperationHold)
                _log.Warning("[hold] Lanlafen AI changes paused: {Reason}: {Detail} (element: {Element})",
                    notice.Reason, notice.Detail, notice.Element?.Describe() ?? "not known");
            // Updated even for a document that is not attached, so returning to a held document
            // after another document's hold logs it again.
            _lastLoggedOperationHold = notice;
            var incarnation = _attachedDocument is not null && _attachedDocument.IsValidObject &&
                document.Equals(_attachedDocument)
                ? _projectContextActivation.DocumentIncarnation
                : null;
            if (incarnation is null) return;
            // The hold is recorded and reported synchronously; only the page message waits for the
            // dispatcher.
            ObserveNativeHold(document, state => state with { OperationHold = notice });
            _ = _root.Dispatcher.InvokeAsync(() =>
            {
                if (!_projectContextActivation.IsCurrentDocument(incarnation)) return;
                PostToTrustedWidget(_core, JsonSerializer.Serialize(new
                {
                    type = "native_operation_hold",
                    documentIncarnation = incarnation,
                    reason = notice?.Reason.ToString(),
                    detail = notice?.Detail,
                    element = notice?.Element is { } element
                        ? new { name = element.Name, id = element.Id } : null,
                    // ADR-149 fourth round: the banner decides a Revit button by this word,
                    // never by the Reason — the paused transaction is on the page's own model.
                    canAcceptSavedChanges = notice?.CanAcceptSavedChanges ?? false,
                }));
            });
        };
        // No document check here: the incarnation is whatever is current when the item runs, and a
        // null notice posts null fields.
        App.ReportRevitDialogBlock = notice => _ = _root.Dispatcher.InvokeAsync(() =>
            PostToTrustedWidget(_core, JsonSerializer.Serialize(new
            {
                type = "revit_dialog_block",
                documentIncarnation = _projectContextActivation.DocumentIncarnation,
                dialogId = notice?.DialogId,
                title = notice?.Title,
                queuedChanges = notice?.QueuedChanges,
            })));
        // Same capture-then-recheck incarnation gate as the native edit notice.
        App.ReportNativeImportIssue = (document, sessionId, message, canCheck) =>
        {
            var incarnation = _attachedDocument is not null && _attachedDocument.IsValidObject &&
                document.Equals(_attachedDocument)
                ? _projectContextActivation.DocumentIncarnation : null;
            if (incarnation is null) return;
            _ = _root.Dispatcher.InvokeAsync(() =>
            {
                if (!_projectContextActivation.IsCurrentDocument(incarnation)) return;
                PostToTrustedWidget(_core, JsonSerializer.Serialize(new
                {
                    type = "native_import_issue",
                    documentIncarnation = incarnation,
                    sessionId,
                    message,
                    canCheck,
                }));
            });
        };
        // ADR-023e: Revit's Switch commands route the attacher's continuation onto the main thread.
        App.RequestPaneSwitchProject = doc => _ =
            _root.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    PostSwitchProject(doc);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "RequestPaneSwitchProject failed");
                }
            });
        App.RequestPaneCentralRecheck = doc => _ = _root.Dispatcher.InvokeAsync(() =>
        {
            try { RecheckCentralConnection(doc); }
            catch (Exception ex) { _log.Error(ex, "RequestPaneCentralRecheck failed"); }
        });
        App.RequestPaneCloseProject = projectId => _ =
            _root.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    PostCloseProject(projectId);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "RequestPaneCloseProject failed");
                }
            });
        App.RequestPaneEndSessionForReconnectCard = breadcrumb => _ =
            _root.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    EndSessionForReconnectCard(breadcrumb);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "RequestPaneEndSessionForReconnectCard failed");
                }
            });
        App.RequestPaneBindingResync = doc => _ =
            _root.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    ResyncBindingState(doc);
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "RequestPaneBindingResync failed");
                }
            });
        App.RequestPaneClaimConflict = claimedPath => _ =
            _root.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    PostToTrustedWidget(_core, ProjectClaimConflictMessage.Build(claimedPath));
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "RequestPaneClaimConflict failed");
                }
            });
        App.RequestPaneHostDocumentReleaseNotice = notice => _ =
            _root.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    PostToTrustedWidget(_core, notice.Frame());
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "RequestPaneHostDocumentReleaseNotice failed: {Notice}", notice.Text);
                }
            });


        // Runs last, so the first navigation happens with every handler and callback above already
        // registered.
        await AttachActiveDocumentAsync().ConfigureAwait(true);
    }


    private async Task AttachActiveDocumentAsync()
    {
        // Admit receives a callback that re-dispatches this method. While the verifier hold is
        // closed, this call returns and the attach is deferred.
        if (!App.PaneAttachHold.Admit(() => _ = _root.Dispatcher.InvokeAsync(AttachActiveDocumentAsync)))
        {
            _log.Information("Pane attach deferred until the verifier bootstrap has chosen the document's project");
            return;
        }
        // Single-flight: a nested or concurrent request only marks a rerun. Any number of requests
        // during one pass cost exactly one more pass, and that pass reads the then-active
        // document.
        if (_attaching)
        {
            _reattachPending = true;
            return;
        }

        _attaching = true;
        try
        {
            do
            {
                // Cleared before each pass, so requests raised during the pass are seen by the
                // loop condition.
                _reattachPending = false;
                await AttachOnceAsync().ConfigureAwait(true);
            } while (_reattachPending);
        }
        catch (Exception ex)
        {
            // A failure ends the loop; any pending rerun waits for the next request.
            _log.Error(ex, "doc re-attach failed");
        }
        finally
        {
            _attaching = false;
        }
    }

    /// <summary>
    /// Each pass retires the previous session, resolves the active document's project, installs the
    /// host config, then navigates. The config must be in place first, because scripts registered
    /// for document creation run on the page the navigation creates.
    /// </summary>
    private async Task AttachOnceAsync()
    {
        if (_core is null || _config is null)
            return;
        var core = _core;
        var config = _config;

        // Retire the previous native-service session before the next
        // document's project lookup. Each document has its own
        // session.
        RetireNativeSession();
        App.ResetSessionModelState();
        App.Highlight?.OnDocumentSwitched();
        App.InferredConnectionsApplier?.OnDocumentSwitched();

        // A fresh ServiceClient per pass, over the shared HttpClient.
        _serviceClient = ServiceClient.Create(config, _http, App.ModelIntents);
        App.CurrentServiceClient = _serviceClient;

        // Headers live on the HttpClient, which outlives passes, so adding them again would repeat
        // the product tokens. RepointIfServiceMoved copies them onto any replacement client.
        if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
        {
            var addinVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                ?? "unknown";
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                ClientIdentity.BuildUserAgent(addinVersion, App.RevitVersion, App.VerifierModeEnabled));
        }


        // Pane reads through whichever document is active. Never opens a document.
        var uiDoc = App.CurrentUiApp?.ActiveUIDocument;
        // App.CurrentDocument takes priority over the active UI document. Null is allowed and
        // yields an empty project target.
        var doc = App.CurrentDocument ?? uiDoc?.Document;
        _attachedDocument = doc;
        // A new incarnation starts before anything posts, so replies for the old document fail
        // IsCurrentDocument.
        _projectContextActivation.BeginDocumentContext();
        // Also sets the reconnect and central flags, and may stop syncing this document's project.
        var target = ResolveProjectTarget(doc);
        var projectId = target.ProjectId;
        var projectName = doc?.Title;
        _currentProjectId = projectId;
        _attachedDocKey = DocKey(doc);
        // Cancels any running activation and records this document's key;
        // OnWidgetSessionEstablished refuses reports until the key is set.
        ResetProjectContextActivation(RevitDocumentKeys.SaveInvariantKeyFor(doc, _log));
        _projectUnitsPublisher.Capture(doc);
        App.PublishSessionDocument(doc);

        var projectIdJson = JsonSerializer.Serialize(projectId);
        var projectNameJson = JsonSerializer.Serialize(projectName);
        var importOfferJson = ImportOfferJsonFor(doc, target);
        // Every field is pre-serialized JSON text. False means a newer config replaced this one
        // during the await, so this pass neither navigates nor requests write authority.
        var setupInstalled = await InstallHostConfigAsync(new HostDocumentConfig(
            projectIdJson,
            projectNameJson,
            importOfferJson,
            CachedDocumentSavedStateJson(),
            JsonSerializer.Serialize(RevitDocumentKeys.SaveInvariantKeyFor(doc, _log)),
            target.DisconnectedProjectJson,
            JsonSerializer.Serialize(_projectContextActivation.DocumentIncarnation)))
            .ConfigureAwait(true);
        if (!setupInstalled)
            return;

        // Revit hands the pane its theme at loader init (RevitUiTheme). It travels as an attempt-local query
        // parameter; changing it to an authenticated post-load message would restore the bootstrap race.
        var hostTheme = RevitUiTheme.CurrentName();
        var widgetUrl = WidgetUrl.Build(config.BaseUrl, hostTheme);

        _log.Information(
            "Dockable pane navigating WebView2 to {WidgetUrl} (project {Project}, Revit theme {HostTheme})",
            widgetUrl, _currentProjectId, hostTheme);
        // Recorded before Navigate; _widgetPage's IsOpen later gates in-place switches.
        _widgetPage.HostNavigationRequested();
        core.Navigate(widgetUrl);
        // The reply is published only for the attached document.
        _attacher.RequestNativeWriteAuthority(_attachedDocument);
    }

    /// <summary>
    /// Each field holds JSON text ready to splice into the page script; the text "null" stands for
    /// an absent value.
    /// </summary>
    private sealed record HostDocumentConfig(
        string ProjectIdJson,
        string ProjectNameJson,
        string ImportOfferJson,
        string SavedStateJson,
        string DocumentIdJson,
        string DisconnectedProjectJson,
        string DocumentIncarnationJson);

    /// <summary>
    /// _hostDocumentConfig is replaced before the async update, so the newest call always wins. The
    /// result is true only if the stored config still has this call's incarnation, document id and
    /// project id when the update finishes. If the update faults or is cancelled,
    /// OnlyOnRanToCompletion cancels the continuation, and awaiting it throws
    /// TaskCanceledException. The comparison runs on a pool thread.
    /// </summary>
    private Task<bool> InstallHostConfigAsync(HostDocumentConfig document)
    {
        var core = _core;
        var config = _config;
        // Without a WebView2 or config, nothing is installed and callers treat the call as
        // superseded.
        if (core is null || config is null) return Task.FromResult(false);

        _hostDocumentConfig = document;
        var baseJson = JsonSerializer.Serialize(config.BaseUrl.TrimEnd('/'));
        // Absent values become the JSON literal null. The auto-login email is passed only when a
        // dev login secret is also configured.
        var devSecretJson = string.IsNullOrEmpty(config.DevLoginSecret)
            ? "null"
            : JsonSerializer.Serialize(config.DevLoginSecret);
        var autoLoginEmail = App.VerifierAutoLoginEmail;
        var autoLoginEmailJson = autoLoginEmail is not null
            && !string.IsNullOrEmpty(config.DevLoginSecret)
            ? JsonSerializer.Serialize(autoLoginEmail)
            : "null";

        return _hostConfigRegistration.UpdateAsync(
            HostConfigScript.Build(
                baseJson,
                document.ProjectIdJson,
                document.ProjectNameJson,
                document.ImportOfferJson,
                devSecretJson,
                autoLoginEmailJson,
                document.SavedStateJson,
                document.DocumentIdJson,
                document.DisconnectedProjectJson,
                document.DocumentIncarnationJson,
                _http.BaseAddress),
            core.AddScriptToExecuteOnDocumentCreatedAsync,
            core.RemoveScriptToExecuteOnDocumentCreated)
            .ContinueWith(
                _ => _hostDocumentConfig?.DocumentIncarnationJson == document.DocumentIncarnationJson &&
                     _hostDocumentConfig.DocumentIdJson == document.DocumentIdJson &&
                     _hostDocumentConfig.ProjectIdJson == document.ProjectIdJson,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.Default);
    }

    /// <summary>
    /// async void for callers that cannot await; failures are logged.
    /// </summary>
    private async void RefreshHostConfig(HostDocumentConfig document)
    {
        try
        {
            await InstallHostConfigAsync(document).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Reload host configuration update failed");
        }
    }

    /// <summary>
    /// Follows a sign-in that moved the session to another origin. TryRepoint returns null when no
    /// move is allowed, and the host stays where it is.
    /// </summary>
    private void RepointIfServiceMoved(string? serviceUrl)
    {
        if (_config is null || string.IsNullOrEmpty(serviceUrl))
            return;
        var repointed = ServiceOrigin.TryRepoint(_config.BaseUrl, _http.BaseAddress, serviceUrl);
        if (repointed is null)
        {
            // Same authority, or HTTPS promoted beneath our HTTP floor.
            if (!string.Equals(serviceUrl.TrimEnd('/'), _http.BaseAddress?.GetLeftPart(UriPartial.Authority),
                    StringComparison.OrdinalIgnoreCase))
                _log.Warning(
                    "The widget reported service {Reported}, which is not this environment's host ({Configured}); " +
                    "staying on {Current}. Calls will fail if the session really lives there.",
                    serviceUrl, _config.BaseUrl, _http.BaseAddress);
            // Staying put; a report naming another authority is only logged.
            return;
        }
        _log.Information("Sign-in moved this session to {Target}; re-pointing the host from {Current}",
            repointed, _http.BaseAddress);

        // A new client for the new origin. The User-Agent is copied because AttachOnceAsync sets
        // it only on a client that has none.
        var http = RequestTimeouts.CreateClient(repointed);
        foreach (var product in _http.DefaultRequestHeaders.UserAgent)
            http.DefaultRequestHeaders.UserAgent.Add(product);
        _http = http;
        // THE CHAIN'S MCP HALF (ADR-091): the service answers the verification probe against the repointed
        // host, or not at all.
        _serviceClient = new ServiceClient(http, App.ModelIntents);
        App.CurrentServiceClient = _serviceClient;
        App.CurrentServiceBaseUrl = repointed.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// async void, so every failure ends in the catches below. The document and key are captured
    /// before any await, so a switch during this method cannot bind the session to the next
    /// document.
    /// </summary>
    private async void OnWidgetSessionEstablished(
        string? sessionId,
        string? sessionToken,
        string? projectId,
        string? serviceUrl,
        string? documentIncarnation)
    {
        var sessionDocument = _attachedDocument;
        var sessionDocumentKey = _attachedDocKey;
        // Repoints even when the report carries no session, so the next calls go to the reported
        // origin.
        RepointIfServiceMoved(serviceUrl);
        if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(sessionToken) || _serviceClient is null)
            return;

        // A document showing the reconnect card, or connected to central, takes no session. The
        // reported session is closed so it does not stay live on the service.
        if (_postedReconnectCard || _postedConnectedToCentral)
        {
            _log.Warning(
                "Widget reported session {Session} on project {Project} for a document {Why} — not wiring it; ending that session",
                sessionId, projectId, _postedConnectedToCentral ? "connected to central" : "the user disconnected");
            if (!string.IsNullOrEmpty(projectId))
                PostCloseProject(projectId);
            return;
        }

        var request = App.ReconnectRequested;
        // Applies only while a reconnect request names this document and does not admit the
        // reported project. The report still goes to the attacher so the pending mark can yield.
        if (request is not null && request.Names(_attachedDocKey) && !request.Admits(_attachedDocKey, projectId))
        {
            _log.Warning(
                "Widget reported session {Session} on the previous project {Project} while the user asked for a new one — not wiring it",
                sessionId, projectId);
            // Ruling 8 (15.7.2 third round): a peer with a live connection reports ANY session here, including
            // the user launching another Revit on a project that was never theirs. The pending mark still
            // yields; the document stays disconnected (Ruling 7) and no stamp is applied.
            _attacher.ReportWidgetSession(projectId, sessionToken, sessionDocument);
            return;
        }

        var contextDocumentId = _projectContextDocumentId;
        // Null until AttachOnceAsync or a switch has set the document's key.
        if (contextDocumentId is null)
        {
            _log.Warning("Widget reported session {Session} on project {Project}, but the pane has no document " +
                         "attached yet — not wiring it; the document's open attaches the pane to its own project",
                sessionId, projectId);
            return;
        }
        // Also cancels any earlier activation's token before the new one is made, so only the
        // newest report proceeds past its awaits.
        RetireNativeSession();
        var client = _serviceClient;
        _projectContextCts = new CancellationTokenSource();
        var activationCancellation = _projectContextCts.Token;
        var activation = _projectContextActivation.Begin(sessionId, contextDocumentId);
        try
        {
            // Validates the session before anything is remembered or published.
            await client.GetStateAsync(sessionId, sessionToken, activationCancellation);
            // Each await here is followed by a cancellation check. A document switch or a newer
            // report cancels, and the OperationCanceledException handler discards this activation.
            activationCancellation.ThrowIfCancellationRequested();
            App.ProjectMemory.Remember(sessionDocumentKey, projectId);
            var document = _hostDocumentConfig;
            // The page config's project id is rewritten only when the document is the same and the
            // project changed. False means a newer config won, so wiring stops.
            if (document?.DocumentIdJson == JsonSerializer.Serialize(contextDocumentId) &&
                document.ProjectIdJson != JsonSerializer.Serialize(projectId) &&
                !await InstallHostConfigAsync(document with { ProjectIdJson = JsonSerializer.Serialize(projectId) })
                .ConfigureAwait(true))
            {
                return;
            }
            activationCancellation.ThrowIfCancellationRequested();

            if (PaneAttachPolicy.ShouldResetForProjectChange(_currentProjectId, projectId))
            {
                _log.Information("Session established on a different project ({Old} -> {New}); resetting forward state to preserve the prior model",
                    _currentProjectId, projectId);
                App.ResetSessionModelState();
            }

            // A report without a project keeps the current one.
            _currentProjectId = projectId ?? _currentProjectId;

            // Capability is Disabled until Service pins the project. Cancellation stops discovery for this
            // exact session without coupling it to the separate model-version poll.
            var capability = await ProjectContextCapabilityDiscovery.GetUntilSuccessAsync(
                ct => client.GetRevitProjectContextCapabilityAsync(sessionId!, sessionToken!, ct),
                ex => _log.Warning(ex, "[project-units] capability discovery failed; retrying before session activation"),
                cancellationToken: activationCancellation).ConfigureAwait(true);
            var capabilityDocumentId = contextDocumentId;
            // Any action other than Publish or Block skips the loop and activates with the
            // attached document's id.
            switch (ProjectContextReadiness.Decide(
                capability.Enabled,
                _projectUnitsPublisher.CurrentReadError,
                _projectUnitsPublisher.RefusalForSession(sessionId!)))
            {
                case ProjectContextReadinessAction.Publish:
                case ProjectContextReadinessAction.Block:
                    Core.Wire.ProjectContext? publishedContext = null;
                    // Repeats until a context is published. Block re-posts the wait message and
                    // Publish attempts a publication; either way, a miss is followed by a
                    // one-second pause. The loop ends only on success or cancellation.
                    while (publishedContext is null)
                    {
                        activationCancellation.ThrowIfCancellationRequested();
                        var action = ProjectContextReadiness.Decide(
                            capability.Enabled,
                            _projectUnitsPublisher.CurrentReadError,
                            _projectUnitsPublisher.RefusalForSession(sessionId!));
                        if (action == ProjectContextReadinessAction.Block)
                        {
                            PostProjectContextWait(sessionId!, contextDocumentId);
                        }
                        else
                        {
                            try
                            {
                                publishedContext = await _projectUnitsPublisher.PublishForSessionAsync(
                                    sessionId!,
                                    sessionToken!,
                                    activationCancellation).ConfigureAwait(true);
                                // A publish that returns while a read error or refusal is recorded
                                // does not count as published.
                                if (_projectUnitsPublisher.CurrentReadError is not null ||
                                    _projectUnitsPublisher.CurrentRefusal is not null)
                                    publishedContext = null;
                            }
                            catch (Exception ex) when (!activationCancellation.IsCancellationRequested)
                            {
                                _log.Warning(ex, "[project-units] initial publication failed; retrying before session activation");
                            }
                        }
                        if (publishedContext is null)
                            await Task.Delay(TimeSpan.FromSeconds(1), activationCancellation)
                                .ConfigureAwait(true);
                    }
                    // Readiness is announced for the document id the published context names.
                    capabilityDocumentId = publishedContext.DocumentId;
                    break;
            }

            // False when this activation was invalidated or superseded, in which case nothing
            // below is wired.
            if (!_projectContextActivation.TryComplete(activation, sessionId!, capabilityDocumentId))
                return;
            PostProjectContextReady(sessionId!, capabilityDocumentId);

            // The next pull adopts the model outright — the bound file already holds it (v32 §T.2).
            if (!string.IsNullOrEmpty(projectId))
                ProjectBinding.Claims.Await(sessionDocumentKey);
            _importTrigger.SetSession(sessionId!, sessionToken!, _attachedDocument);
            _familyLibrarySweep.SetSession(sessionId!, sessionToken!);
            _familyLibrarySweep.RequestSeed();
            App.TryTakeOverVerifierSession(
                _applier,
                _coordinator,
                sessionId!,
                sessionToken!,
                projectId,
                requireAttachedWidget: true);
            var established = new SessionCreated
            {
                SessionId = sessionId!,
                SessionToken = sessionToken!,
                ProjectId = projectId!,
            };

            // Edits Revit was still holding retry against the session that is now live.
            App.CurrentSender?.ResendRetained();

            // The recovery read belongs to this exact socket; updates and Undo/Redo install one snapshot.
            App.CurrentReverseSession = new ReverseSession(
                client,
                sessionId!,
                sessionToken!,
                string.Empty,
                null,
                projectId ?? string.Empty,
                sessionDocument)
            {
                DocumentIncarnation = documentIncarnation,
            };
            // Runs after the reverse session is set, because the first snapshot in
            // BindPendingModelChanges needs it to find a recovery session.
            App.ReportUnsentHumanEditsToService();
            BindPendingModelChanges();
            // The SSE peer starts only after the session state above is installed.
            StartForwardSync(established);
            // Reconcile so the open model is rendered without waiting for an edit.
            App.CurrentReverseListener?.RequestReconcile();

            if (!string.IsNullOrEmpty(projectId))
                _attacher.ReportWidgetSession(projectId, sessionToken, sessionDocument);
            _log.Information("Widget session established: {Session} (project {Project})", sessionId, projectId);
            PostImportOffer();
            PostHighlightState();
            PostInferredConnectionsState();
            // Uses the captured document, not _attachedDocument, which a switch may have changed.
            _attacher.RequestNativeWriteAuthority(sessionDocument);
        }
        catch (OperationCanceledException) when (activationCancellation.IsCancellationRequested)
        {
            // Cancellation from a switch or a newer report is expected and only logged at Debug;
            // any other cancellation reaches the general handler.
            _log.Debug("Discarded stale Project Units activation for session {Session}", sessionId);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Failed to wire widget-established session");
        }
    }

    private void OnViewActivated(object? sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
    {
        try
        {
            HandleActiveDocumentChanged(e.Document, "ViewActivated");
        }
        catch (Exception ex)
        {
            _log.Error(ex, "OnViewActivated re-attach failed");
        }
    }

    /// <summary>
    /// Moves the Changed subscription to the current client's store. The old store is unsubscribed
    /// first so it cannot drive this pane twice.
    /// </summary>
    private void BindPendingModelChanges()
    {
        if (_pendingModelStore is not null)
            _pendingModelStore.Changed -= OnPendingModelChangesChanged;
        // At this point `ServiceClient.ModelIntents` is the verifier store isolated in
        // `App.CreateAsync`. Mirroring `App.CurrentSender` is not enough: `_reportedSeqs`
        // and retained-outbox decisions also live in that same store.
        _pendingModelStore = _serviceClient!.ModelIntents;
        _pendingModelStore.Changed += OnPendingModelChangesChanged;
        // Queues a post on the WebView2's dispatcher whenever retained edits are waiting.
        App.RetainedEditsWaiting = _ => _webView.Dispatcher.BeginInvoke(() =>
            PostPendingModelChanges());
        // Created once, with a 1 s interval at Background priority. Each tick posts and then stops
        // the timer.
        _pendingModelChangesTimer ??= new System.Windows.Threading
            .DispatcherTimer(TimeSpan.FromSeconds(1),
                System.Windows.Threading.DispatcherPriority.Background,
                (_, __) => PostPendingModelChanges(), _webView.Dispatcher);
        // Posts once at bind, so the page starts with the current state.
        PostPendingModelChanges();
    }

    /// <remarks>
    /// Retry feedback for sub-second Save/Undo/Redo bursts. One tick after the latest change adopts
    /// the store's current aggregate state, so only the final local recovery snapshot is posted.
    /// </remarks>
    private void OnPendingModelChangesChanged()
    {
        // Only the first Changed since the last dispatch queues an item; the rest are absorbed.
        if (Interlocked.Exchange(ref _pendingModelChangesTickQueued, 1) != 0)
            return;
        _ = _webView.Dispatcher.BeginInvoke(() =>
        {
            // Reset before the timer restarts, so a Changed that lands after this line queues a
            // new item.
            Interlocked.Exchange(ref _pendingModelChangesTickQueued, 0);
            // LeadingEdge can report every event back-to-back. Restarting keeps the posted count
            // coalesced at double the poll cadence rather than once per report.
            _pendingModelChangesTimer?.Start();
        });
    }

    /// <summary>
    /// Retained changes for Save to Central, Save As, unload, forced close, or
    /// another replay loss live in the add-In-owned HTTPS outbox. The Reverse
    /// session provides authenticity and service recovery, not local readback.
    /// </summary>
    /// <remarks>
    /// Re-reads on every call: a Save, Undo, or Redo can run between ticks.
    /// </remarks>
    private void PostPendingModelChanges(string? message = null)
    {
        // Stopping first means a direct call also cancels a pending tick.
        _pendingModelChangesTimer?.Stop();
        var session = CurrentRecoverySession();
        // Without a matching recovery session nothing is posted, and the page keeps what it has.
        if (session is null) return;
        try
        {
            var snapshot = new ModelRecoveryPresenter(
                session.Client,
                App.CurrentSender).SnapshotJson(session.SessionId, message);
            // The session is checked again after the snapshot is built, so a snapshot of a
            // replaced session is dropped.
            if (!IsCurrentRecoverySession(session)) return;
            PostRecoverySnapshot(snapshot);
        }
        catch (Exception ex)
        {
            PostRecoveryFailure(session.SessionId, ex);
        }
    }

    /// <summary>
    /// A null _core is tolerated: PostToTrustedWidget returns without posting.
    /// </summary>
    private void PostRecoverySnapshot(string snapshot) => PostToTrustedWidget(_core!, snapshot);

    private void PostRecoveryFailure(string sessionId, Exception error)
    {
        _log.Error(error, "Pending model changes could not be read");
        PostRecoverySnapshot(JsonSerializer.Serialize(new
        {
            type = "pending_model_changes",
            sessionId,
            message = "Unconfirmed Revit edits could not be read. Check server recovery before closing this session.",
        }));
    }

    /// <summary>
    /// Claims only messages whose type is recover_model_change; anything else returns false and
    /// continues down the chain.
    /// </summary>
    private bool TryHandleModelRecovery(string raw)
    {
        using var message = JsonDocument.Parse(raw);
        var value = message.RootElement;
        if (GetStringProp(value, "type") != "recover_model_change") return false;
        RecoverModelChange(
            GetStringProp(value, "sessionId"),
            GetStringProp(value, "operationId"),
            GetStringProp(value, "action"));
        return true;
    }

    /// <remarks>
    /// The add-In records the recovered or rejected state under
    /// its transaction key. Only an explicit recovered or rejected outcome removes
    /// the recovery row; absence or failure remains visible.
    /// </remarks>
    private async void RecoverModelChange(string? sessionId, string? operationId, string? action)
    {
        // Requests for a session that is no longer current are ignored.
        var session = CurrentRecoverySession(sessionId);
        if (session is null) return;
        string? message;
        try
        {
            // Only "check" is known. Any other action ends up as the error message posted with the
            // snapshot, not as an unhandled failure.
            if (action != "check")
                throw new InvalidOperationException("Unknown pending-change recovery action.");
            message = await new ModelRecoveryPresenter(
                    session.Client,
                    App.CurrentSender)
                .Check(
                    session.SessionId,
                    session.SessionToken,
                    operationId);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Pending human model change remains unresolved");
            // The failure text goes to the page with the snapshot, and the row stays visible.
            message = "Saved receipt unconfirmed: " + ex.Message;
        }
        // Posted only if the session is still current after the await.
        if (IsCurrentRecoverySession(session)) PostPendingModelChanges(message);
    }

    /// <summary>
    /// Null unless the reverse session's document is the current document and, when an id is given,
    /// the session id matches it.
    /// </summary>
    private static ReverseSession? CurrentRecoverySession(string? expectedSessionId = null)
    {
        var session = App.CurrentReverseSession;
        if (session is null) return null;
        return ModelRecoverySessionAccess.Matches(
            session.SessionId,
            session.SessionDocument,
            App.CurrentDocument,
            expectedSessionId)
                ? session
                : null;
    }

    /// <summary>
    /// Compares client identity, not just session id: a new session with the same id but a new
    /// ServiceClient counts as different.
    /// </summary>
    private static bool IsCurrentRecoverySession(ReverseSession expected) =>
        ReferenceEquals(CurrentRecoverySession(expected.SessionId)?.Client, expected.Client);

    /// <remarks>v28 ce7fd8 f9: a per-(doc,sessionToken) state makes any hold clear any other, and the service marks the whole session held on ANY.</remarks>
    private void ObserveNativeHold(Document document,
        Func<RevitAddin.Core.NativeHoldState, RevitAddin.Core.NativeHoldState> change)
    {
        // A report for another document starts from None, so one document's hold never leaks into
        // another's.
        var previous = RevitDocumentKeys.IsSameDocument(_nativeHoldDocument, document, _log) ? App.CurrentNativeHold : RevitAddin.Core.NativeHoldState.None;
        _nativeHoldDocument = document;
        var next = change(previous);
        App.PublishNativeHold(next);
        // Published locally, then reported to the service.
        App.ReportNativeHoldToService(next);
    }

    /// <summary>
    /// Clears the document link and both per-session report records, then publishes no hold.
    /// </summary>
    private void ForgetNativeHold()
    {
        _nativeHoldDocument = null;
        App.ForgetNativeHoldReports();
        App.ForgetUnsentHumanEditsReports();
        App.PublishNativeHold(RevitAddin.Core.NativeHoldState.None);
    }

    private void OnDocumentOpened(object? sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs e)
    {
        try
        {
            var uiDoc = App.CurrentUiApp?.ActiveUIDocument;
            // The same-document gate (v20): only the document that is now active re-attaches the pane; an open
            // of any other document (such as a family document) is not routed through the project guards.
            if (uiDoc?.Document is { } pending && pending.Equals(e.Document))
                HandleActiveDocumentChanged(e.Document, "DocumentOpened");
        }
        catch (Exception ex)
        {
            _log.Error(ex, "OnDocumentOpened re-attach failed");
        }
    }

    /// <summary>
    /// Save As moves the document's key through App.CurrentGuard — but this pane also compares against
    /// _attachedDocKey. Verified live 2026-07-28: a project's first Save As left the two stale,
    /// and the old name was read as a document change, so the "switch" stopped the project's own service
    /// session.
    /// </summary>
    private void OnDocumentKeyRenamed(string oldKey, string newKey)
    {
        // Keys are compared ordinally. A rename of any other document is ignored.
        if (!string.Equals(_attachedDocKey, oldKey, StringComparison.Ordinal)) return;

        _attachedDocKey = newKey;
        // The saved state is keyed by document, so the page is told once the key moves.
        PostDocumentSavedState();
        _log.Information(
            "pane: the attached document was saved — attach guard follows it to {NewKey} (a stale guard would read the next view switch as a document change and reset the session)",
            newKey);
    }

    /// <summary>
    /// A project document is closing. If it was the attached project, stop the live service session. The user
    /// closes Revit with a forward-sync session live often enough to leave a lingering service session + dead pane.
    /// </summary>
    private void OnDocumentClosing(Document doc)
    {
        // Family documents, and a pane without a WebView2, have no session to stop.
        if (_core is null || doc is null || doc.IsFamilyDocument)
            return; // nothing to stop, or not a project document

        var closedKey = DocKey(doc);
        // IsValidObject guards against an attached Document that is already invalid.
        var isAttached = _attachedDocument is { IsValidObject: true } attached && doc.Equals(attached);
        // Capture before a teardown branch can clear the pane's live project: the session decision below
        // must compare against the project that was attached when the door closed.
        var attachedProject = _currentProjectId;

        // Teardown of the attached document: the session is retired, the context cleared, identity
        // and project dropped, and the page config reset to all null so the next load names no
        // project.
        if (isAttached)
        {
            RetireNativeSession();
            ResetProjectContextActivation(null);
            _projectContextActivation.ClearDocumentContext();
            _attachedDocument = null;
            _attachedDocKey = null;
            _currentProjectId = null;
            _modelReader.Reset();
            // No known project means no reconnect affordance. A null
            // record leaves document identity available to Settings while
            // Project Settings has no project to name or mutate.
            RefreshHostConfig(new HostDocumentConfig("null", "null", "null", "null", "null", "null", "null"));
        }

        // Title-fallback ids carry no memory, so they read as unregistered here.
        var closedProject = App.ProjectMemory.Resolve(closedKey, ProjectBinding.ReadForDisplay(doc, _log)?.BoundProjectId);
        // A document with no remembered or stamped project ends here; its close stops nothing.
        if (closedProject is null) return;
        // Forgotten before the session decision, so the memory entry is dropped even when the
        // session is kept.
        App.ProjectMemory.Forget(closedKey);

        // The fallback is deliberate: the attached document's own closure still stops its session at Revit's
        // close, which is what this handler has always done for Open → Switch → Close before any memory existed.
        if (!PaneAttachPolicy.ClosesProjectSession(isAttached, closedProject, attachedProject))
        {
            // Another open document still uses this project, so its session continues.
            _log.Information(
                "pane: '{Title}' closed, but its project {Project} is the attached document's — keeping that live session",
                doc.Title, closedProject);
            return;
        }

        // Only a document whose own project was the live one; a never-associated file's close must
        // not stop a session it never held.
        PostCloseProject(closedProject);
    }

    /// <summary>
    /// Runs on every view activation and document open; family documents never attach. A different
    /// Document object retires the session and starts a new context before the attach decision.
    /// </summary>
    private void HandleActiveDocumentChanged(Document? doc, string source)
    {
        if (doc is null || doc.IsFamilyDocument)
            return;
        var newKey = DocKey(doc);
        // The previous key is offered to Decide only when the document object is the same one.
        bool sameDoc;
        { var att = _attachedDocument; sameDoc = att is { IsValidObject: true } && doc.Equals(att); }
        if (!sameDoc)
        {
            RetireNativeSession();
            _attachedDocument = doc;
            _projectContextActivation.BeginDocumentContext();
        }
        // The document's own key, rotated BEFORE this attempt attaches: an external save rewrites the stamp
        // GUID on the same path, and the separate partition for it must admit.
        _coordinator.SetActiveDocumentIdentity(newKey, ProjectBinding.ReadDocumentBinding(doc));

        var mode = PaneAttachPolicy.Decide(
            _widgetPage.IsOpen && !_attaching, newKey, sameDoc ? _attachedDocKey : null);
        // No attach now: either the page is not open or an attach is already running.
        if (mode == PaneAttachMode.NoOp)
        {
            // The branch where no document attach runs (widget page not open, or an attach in progress). A
            // mid-step switch still sees the central connection here (v32 f1).
            RecheckCentralConnection(doc);
            return;
        }
        // Published only when an attach runs; the None branch above leaves the session document
        // alone.
        App.PublishSessionDocument(doc);
        _attachedDocKey = newKey;
        if (mode == PaneAttachMode.PostSwitch)
        {
            // Same project: the pane posts a `host_document` envelope so the browser resets
            // THAT DOCUMENT's per-document page state while its server memory (profile, completed/skipped
            // watermarks, binding) keeps flowing across the switch — the v4 mechanism, driven by the pane
            // instead of the browser's active-doc watcher.
            _log.Information("{Source}: active document changed -> {New}; in-place switch", source, newKey);
            PostSwitchProject(doc);
        }
        else
        {
            // Different project: tear down the local forward-sync and relaunch so the browser session
            // is re-pointed at this document's project — and at ITS model: forward-sync worked off the
            // attached project's snapshot, which the switched-to document does not contain.
            _log.Information(
                "{Source}: active document changed -> {New}; re-attaching session",
                source,
                newKey);
            // Not awaited; AttachActiveDocumentAsync catches and logs its own failures.
            _ = AttachActiveDocumentAsync();
        }

        // Ownership of the overlays lives with the model and answers identically for both attach modes.
        App.Highlight?.OnDocumentSwitched();
        App.InferredConnectionsApplier?.OnDocumentSwitched();
        // Redraws only while a highlight mode is on.
        if (App.Highlight is { Mode: not RevitAddin.Core.HighlightMode.Off })
            App.HighlightApplier?.Refresh();
    }

    /// <summary>
    /// v4 in-place project switch: tears down the FORWARD-SYNC lifecycle (cancel the stream, reset model state
    /// to `null`) so the new document's snapshot is not skipped as a version regression, but does NOT relaunch
    /// the browser and does NOT recompute the launch URL — the browser keeps the one HTTP session (v42 f17) and
    /// builds the new page state from `host_document`. Explicitly avoids the launcher/relaunch/StartWidget path.
    /// </summary>
    private async void PostSwitchProject(Document doc)
    {
        // async void, so failures are logged below. The old session is released, a new incarnation
        // started and the stream stopped before the project is resolved, so nothing from the old
        // document posts under the new one.
        try
        {
            if (_core is null)
                return;
            // The guard has already moved to this document. Release its Lanlafen AI claims before replacing
            // generation ownership, so one complete project-save write can obtain the next lease.
            RetireNativeSession();
            _attachedDocument = doc;
            _projectContextActivation.BeginDocumentContext();
            // RetireNativeSession already stopped the peer; a second stop does nothing.
            StopSsePeer();
            _resumeCatchUp = null;
            App.ResetSessionModelState();
            // Paired with the AttachOnceAsync call — the full attach path (DocKey change → re-attach) also runs
            // ResetSessionModelState.
            App.Highlight?.OnDocumentSwitched();
            App.InferredConnectionsApplier?.OnDocumentSwitched();

            // Also sets the reconnect and central flags for this document.
            var target = ResolveProjectTarget(doc);
            _currentProjectId = target.ProjectId;
            var projectId = JsonSerializer.Serialize(target.ProjectId);
            var projectName = JsonSerializer.Serialize(doc.Title);
            var importOfferJson = ImportOfferJsonFor(doc, target);
            // Recompute the saved state only here — no browser relaunch, no new launch_token.
            var documentId = RevitDocumentKeys.SaveInvariantKeyFor(doc, _log);
            ResetProjectContextActivation(documentId);
            _projectUnitsPublisher.Capture(doc);
            var documentIdJson = JsonSerializer.Serialize(documentId);
            var savedStateJson = CachedDocumentSavedStateJson();
            // False means a newer config won during the await, and that later call posts instead.
            if (!await InstallHostConfigAsync(
                new HostDocumentConfig(
                    projectId,
                    projectName,
                    importOfferJson,
                    savedStateJson,
                    documentIdJson,
                    target.DisconnectedProjectJson,
                    JsonSerializer.Serialize(_projectContextActivation.DocumentIncarnation))).ConfigureAwait(true))
            {
                return;
            }

            // The widget page currently on screen can never host this document when it is not loaded, and the
            // in-place repost below would be discarded. A reload is therefore the one recovery that works, and
            // AttachActiveDocumentAsync is the same call OnLoaded performs.
            if (!_widgetPage.IsOpen)
            {
                _log.Information("Document switch for {Document}: the widget page is not loaded; reloading it", documentId);
                _ = AttachActiveDocumentAsync();
                // The reload re-installs the config and navigates, so the in-place post is
                // skipped.
                return;
            }

            // Post the lean host-document envelope; the page applies it per-document (v4 mechanism).
            var current = _hostDocumentConfig!;
            // Posts the stored config rather than the locals, so any saved-state or import-offer
            // update made during the await is carried too.
            PostToTrustedWidget(_core!, PaneHostMessages.SwitchProject(
                current.ProjectIdJson,
                current.ProjectNameJson,
                current.ImportOfferJson,
                current.SavedStateJson,
                current.DocumentIdJson,
                current.DisconnectedProjectJson,
                current.DocumentIncarnationJson));
            // Requested only after the page has this document's config.
            _attacher.RequestNativeWriteAuthority(_attachedDocument);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Document switch host configuration failed");
        }
    }

    /// <summary>
    /// Not a pure lookup. It sets both banner flags, applies any stored-project hold, stops syncing
    /// for documents on the central or reconnect card, and refreshes the Disconnect button on every
    /// call.
    /// </summary>
    private PaneProjectTarget ResolveProjectTarget(Document? doc)
    {
        if (doc is null || doc.IsFamilyDocument)
        {
            // No project document: both flags are cleared and the Disconnect button is given
            // nothing to act on.
            _postedReconnectCard = false; // no document, no mutable conditioned state; reset the edge flag
            _postedConnectedToCentral = false;
            App.RefreshDisconnectButton(null);
            return PaneProjectTarget.None;
        }

        var stamp = ProjectBinding.ReadForDisplay(doc, _log);
        var docKey = DocKey(doc);
        var storedProjectProblem = RevitStoredProjectRecovery.ReadProblem(doc);
        // Refreshed on every resolve, including when the problem is null, so a recovered document
        // lifts its hold.
        App.RefreshStoredProjectDeliveryHold(doc, storedProjectProblem);
        var target = PaneProjectBinding.Decide(
            stamp,
            docKey,
            doc.Title,
            App.ProjectMemory,
            App.ReconnectRequested,
            RevitCentralConnection.IsConnected(doc),
            storedProjectProblem);
        // A stored-project problem is also reported as an operation hold, which reaches the page
        // through ReportNativeOperationHold.
        if (storedProjectProblem is not null)
            RevitDocumentWriteGuard.ReportNativeOperationHold(doc, storedProjectProblem.Notice);
        _postedReconnectCard = target.ShowsReconnectCard;
        _postedConnectedToCentral = target.ConnectedToCentral;
        // The central connection takes precedence over the reconnect card.
        if (target.ConnectedToCentral)
            StopWorkingOnCentralModel(doc, docKey);
        else if (target.ShowsReconnectCard)
            App.StopSyncingProject(docKey);
        // The manage-project-settings shell's Disconnect commands follow the pane's edge-gated disconnected state
        // — Enabled only on a normal managed document. Posted unconditionally on every resolve so the
        // shell heals after a reattach even when the rendered state is unchanged (v28 c3s1 n2).
        App.RefreshDisconnectButton(target.ConnectedToCentral ? null : stamp);
        return target;
    }

    /// <summary>
    /// Revit reports the central connection as a document fact. When the attached document becomes
    /// connected to its central model, its session ends and the central card is shown; nothing is
    /// written into the model.
    /// </summary>
    private void RecheckCentralConnection(Document document)
    {
        // Only a valid attached document that has newly connected to central, with the central
        // card not yet shown, goes further.
        var isAttached = _attachedDocument is { IsValidObject: true } a && document.Equals(a);
        if (!CentralModelConnection.DropsAttachedDocument(
                isAttached, RevitCentralConnection.IsConnected(document), _postedConnectedToCentral)) return;
        _log.Warning(
            "central-model: '{Title}' is now connected to its central model — ending its Lanlafen AI session {Project} and showing the central card; nothing is written into the model",
            document.Title, _currentProjectId ?? "(none)");
        // Close first, then switch in place, so the page drops the session before it draws the
        // central card.
        if (!string.IsNullOrEmpty(_currentProjectId)) PostCloseProject(_currentProjectId);
        PostSwitchProject(document);
    }

    private void StopWorkingOnCentralModel(Document document, string documentKey)
    {
        // Releases this document's claims with the current reverse session's token, if there is
        // one.
        _attacher.ReleaseCentralClaims(document, null, App.CurrentReverseSession?.SessionToken, false);
        App.ReconnectRequested = ReconnectRequest.ClearedFor(App.ReconnectRequested, documentKey);
        App.StopSyncingProject(documentKey);
    }

    private static string ImportOfferJsonFor(Document? doc, PaneProjectTarget target)
    {
        // The text "null" when there is no document.
        if (doc is null) return "null";
        // Also publishes the offer on App.
        App.PublishImportOffer(doc, target.ProjectId);
        // The offer is available only when the document shows neither the reconnect card nor the
        // central card.
        return ImportOfferMessage.BuildPayload(
            !target.ShowsReconnectCard && !target.ConnectedToCentral && App.ImportDocAvailable,
            App.ImportDocTitle,
            App.ImportDocIsEmpty);
    }

    /// <summary>
    /// An undo/redo just replayed the binding stamp — across the whole document history, not content we wrote — so the
    /// stamp on disk may have moved from the stamp this pane last observed (v28 d40f4b f4). Only those flip the
    /// disconnected/connected banner; the body edits an undo drags along change nothing the pane shows.
    /// </summary>
    private void OnStampUndoneOrRedone(Document changed)
    {
        // Undo or redo on any other document is ignored.
        if (RevitDocumentKeys.IsSameDocument(changed, App.CurrentDocument, _log))
            _attacher.RequestBindingResync();
    }

    /// <summary>
    /// Live only. Our own edits do not produce the Model invalidation Revit uses for undo/redo; read the
    /// persisted stamp only after Revit reports that a document history operation has completed.
    /// </summary>
    /// <remarks>
    /// Posts a reconnect card and ends the live session when one is attached; posts the
    /// normal host-document envelope so a browser still loaded on a disconnected document sheds its connect card.
    /// </remarks>
    private void ResyncBindingState(Document doc)
    {
        var docKey = DocKey(doc);
        // There is also nothing to correct while the central card is shown.
        if (!string.Equals(docKey, _attachedDocKey, StringComparison.Ordinal) || _postedConnectedToCentral)
            return; // the document switched away between queuing this tick and running it — nothing displayed to correct.
        var now = ProjectBinding.ReadForDisplay(doc, _log);
        App.PublishProjectStamp(doc);
        // ADR-047 r2: an undo/redo that settles a recreate-pending reconnect. Settled == same id at the same
        // document address; anything else is a change by somebody else's hand, and the marker must survive it
        // or the relink is lost.
        App.ReconnectRequested = ReconnectRequest.SettledBy(App.ReconnectRequested, docKey, now);
        // Read after SettledBy, so a request the undo just settled no longer counts.
        var admitted = App.ReconnectRequested?.Names(docKey) ?? false;
        // A stored-project problem always reposts. The reconnect request survives only if it
        // recovers stored state.
        if (RevitStoredProjectRecovery.ReadProblem(doc) is not null)
        {
            if (App.ReconnectRequested?.RecoversStoredState != true)
                App.ReconnectRequested = ReconnectRequest.ClearedFor(App.ReconnectRequested, docKey);
            PostSwitchProject(doc);
            return;
        }
        // Nothing is posted when the banner category is unchanged.
        if (!PaneProjectBinding.NeedsRepost(_postedReconnectCard, now, admitted))
            return; // the stamp never moved, or moved but the banner category did not change (v28 f2: a name-only flip, body-edited back).
        _log.Information("pane: an undo or redo changed whether '{Title}' is disconnected from its Lanlafen AI project; re-posting it", doc.Title);
        // ADR-001 addendum 2i: the true→false edge also ends the old session — no one consumed the Disconnect card,
        // so SSE would keep streaming a project this document is entering.
        if (PaneProjectBinding.ShowsReconnectCard(now, admitted))
            EndSessionForReconnectCard(now);
        // It changed, so the hostDocument envelope is a true edge — and ALREADY correct: PostSwitchProject installs
        // the model-free banner on a disconnected document and the stamped switch state on a bound one (v28 f15.1).
        PostSwitchProject(doc);
    }

    /// <summary>
    /// The undo/redo edge's exit door: ends the session over the PRIOR binding. Taken from the accepted
    /// binding only while pane memory agrees, so an unsaved or wholly undone association is not a project switch.
    /// </summary>
    private void EndSessionForReconnectCard(ProjectBindingData? stamp)
    {
        // Null when pane memory and the accepted binding disagree; in that case nothing is closed.
        var prior = PaneProjectBinding.SessionToEndForReconnectCard(
            _currentProjectId, App.CurrentBinding?.BoundProjectId, stamp);
        if (prior is not null) PostCloseProject(prior);
    }

    /// <summary>
    /// A null _core is tolerated by PostToTrustedWidget.
    /// </summary>
    private void PostCloseProject(string projectId)
    {
        var projectIdJson = JsonSerializer.Serialize(projectId);
        PostToTrustedWidget(_core!, PaneHostMessages.CloseProject(projectIdJson));
    }
}
