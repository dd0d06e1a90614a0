using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using RevitAddin.Loader;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The linked-model refresh of the running payload: its two external events go into the
/// long-lived resource set at Start (where an external event can be created), so the refresher
/// is there when a project is bound (the attacher hands it the host document then). Let go with
/// the payload's resources at Stop, its document events with it.
/// </summary>
public sealed partial class App
{
    private static void StartLinkedContext(IPayloadHost host)
    {
        var resources = Resources;
        // The refresher subscribes for good; it gets the host's document events through a relay
        // that Stop detaches, as the payload's other handlers are taken off at Stop.
        var relay = new RelayedDocumentEvents(host.Events);
        CurrentLinkedContext = RevitLinkedContextRefresher.Start(relay, resources, Log.Logger);
        resources.Add(() =>
        {
            relay.Detach();
            CurrentLinkedContext = null;
        });
    }

    /// <summary>
    /// The document events the parts that subscribe for good read (the refresher; the pane's
    /// attacher, library sweep and units publisher), passed on from the host until detached.
    /// </summary>
    private sealed class RelayedDocumentEvents : IRevitEvents
    {
        private readonly IRevitEvents _host;

        public RelayedDocumentEvents(IRevitEvents host)
        {
            _host = host;
            host.DocumentChanged += OnChanged;
            host.DocumentClosing += OnClosing;
            host.DocumentClosed += OnClosed;
            host.DocumentOpened += OnOpened;
            host.DocumentSaved += OnSaved;
            host.DocumentSavedAs += OnSavedAs;
        }

        public void Detach()
        {
            _host.DocumentChanged -= OnChanged;
            _host.DocumentClosing -= OnClosing;
            _host.DocumentClosed -= OnClosed;
            _host.DocumentOpened -= OnOpened;
            _host.DocumentSaved -= OnSaved;
            _host.DocumentSavedAs -= OnSavedAs;
        }

        private void OnChanged(object? sender, DocumentChangedEventArgs e) => DocumentChanged?.Invoke(sender, e);
        private void OnClosing(object? sender, DocumentClosingEventArgs e) => DocumentClosing?.Invoke(sender, e);
        private void OnClosed(object? sender, DocumentClosedEventArgs e) => DocumentClosed?.Invoke(sender, e);
        private void OnOpened(object? sender, DocumentOpenedEventArgs e) => DocumentOpened?.Invoke(sender, e);
        private void OnSaved(object? sender, DocumentSavedEventArgs e) => DocumentSaved?.Invoke(sender, e);
        private void OnSavedAs(object? sender, DocumentSavedAsEventArgs e) => DocumentSavedAs?.Invoke(sender, e);

        public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;
        public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs>? DocumentClosed;
        public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;
        public event EventHandler<DocumentSavedEventArgs>? DocumentSaved;
        public event EventHandler<DocumentSavedAsEventArgs>? DocumentSavedAs;
        // None of those parts reads these.
        public event EventHandler<IdlingEventArgs>? Idling { add { } remove { } }
        public event EventHandler<SelectionChangedEventArgs>? SelectionChanged { add { } remove { } }
        public event EventHandler<ViewActivatedEventArgs>? ViewActivated { add { } remove { } }
        public event EventHandler<DialogBoxShowingEventArgs>? DialogBoxShowing { add { } remove { } }
        public event EventHandler<DocumentCreatedEventArgs>? DocumentCreated { add { } remove { } }
        public event EventHandler<DocumentWorksharingEnabledEventArgs>? DocumentWorksharingEnabled { add { } remove { } }
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs>? DocumentSynchronizingWithCentral { add { } remove { } }
    }
}
