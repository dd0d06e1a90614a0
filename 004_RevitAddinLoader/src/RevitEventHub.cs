/*
 * Subscribes once to Revit's UI and document events and re-raises each one through the hub's own
 * public events of the same name. Attach hooks the host events and marks the hub attached; both
 * Detach and an Attach that throws go through Unsubscribe. DocumentWorksharingEnabled is hooked
 * later, on the first idle whose sender supplies the Revit application object. That source is
 * remembered so Unsubscribe can remove the hook from the same object. DetachPayloadHandlers clears
 * the subscribers on the hub's side and leaves the host subscriptions in place, so one hub can
 * serve one payload after another.
 */
using System;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RevitAddin.Loader;

public sealed class RevitEventHub : IRevitEvents
{
    /// <summary>
    /// Set only after every hook in Attach succeeds, so an Attach that throws leaves it false and a
    /// later Attach may try again; while true, a second Attach throws instead of subscribing twice.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// The Application whose DocumentWorksharingEnabled OnIdling hooked; null means not yet hooked,
    /// which both stops OnIdling from hooking again and tells Unsubscribe whether there is anything
    /// to remove.
    /// </summary>
    private Autodesk.Revit.ApplicationServices.Application? _worksharingSource;

    public event EventHandler<IdlingEventArgs>? Idling;
    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;
    public event EventHandler<ViewActivatedEventArgs>? ViewActivated;
    public event EventHandler<DialogBoxShowingEventArgs>? DialogBoxShowing;
    public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;
    public event EventHandler<DocumentCreatedEventArgs>? DocumentCreated;
    public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;
    public event EventHandler<DocumentClosedEventArgs>? DocumentClosed;
    public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;
    public event EventHandler<DocumentSavedEventArgs>? DocumentSaved;
    public event EventHandler<DocumentSavedAsEventArgs>? DocumentSavedAs;
    public event EventHandler<DocumentWorksharingEnabledEventArgs>? DocumentWorksharingEnabled;
    public event EventHandler<DocumentSynchronizingWithCentralEventArgs>? DocumentSynchronizingWithCentral;

    /// <summary>
    /// Throws on a null application and on a second call while attached. DocumentWorksharingEnabled
    /// is not hooked here, because OnIdling hooks it on the first idle.
    /// </summary>
    public void Attach(UIControlledApplication application)
    {
        ArgumentNullException.ThrowIfNull(application);

        if (_attached)
        {
            throw new InvalidOperationException(
                "The Revit event hub is already attached; it subscribes once per session.");
        }

        try
        {
            application.Idling += OnIdling;
            application.SelectionChanged += OnSelectionChanged;
            application.ViewActivated += OnViewActivated;
            application.DialogBoxShowing += OnDialogBoxShowing;
            application.ControlledApplication.DocumentOpened += OnDocumentOpened;
            application.ControlledApplication.DocumentCreated += OnDocumentCreated;
            application.ControlledApplication.DocumentClosing += OnDocumentClosing;
            application.ControlledApplication.DocumentClosed += OnDocumentClosed;
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            application.ControlledApplication.DocumentSaved += OnDocumentSaved;
            application.ControlledApplication.DocumentSavedAs += OnDocumentSavedAs;
            application.ControlledApplication
                .DocumentSynchronizingWithCentral += OnDocumentSynchronizingWithCentral;
        }
        catch
        {
            // A failed attach must not leave half a subscription set behind: every hook
            // earlier in this method may already be registered.
            Unsubscribe(application);
            throw;
        }

        _attached = true;
    }

    /// <summary>
    /// Drops every host subscription made by <see cref="Attach"/>, including the worksharing
    /// hook picked up on the first idle.
    /// </summary>
    public void Detach(UIControlledApplication application)
    {
        ArgumentNullException.ThrowIfNull(application);

        // Detaching a hub that is not attached does nothing, including after an Attach that threw,
        // which has already unsubscribed.
        if (!_attached)
        {
            return;
        }

        Unsubscribe(application);
        _attached = false;
    }

    /// <summary>
    /// Removes every host subscription, including one whose Attach threw partway through.
    /// </summary>
    private void Unsubscribe(UIControlledApplication application)
    {
        application.Idling -= OnIdling;
        application.SelectionChanged -= OnSelectionChanged;
        application.ViewActivated -= OnViewActivated;
        application.DialogBoxShowing -= OnDialogBoxShowing;

        application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
        application.ControlledApplication.DocumentCreated -= OnDocumentCreated;
        application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
        application.ControlledApplication.DocumentClosed -= OnDocumentClosed;
        application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
        application.ControlledApplication.DocumentSaved -= OnDocumentSaved;
        application.ControlledApplication.DocumentSavedAs -= OnDocumentSavedAs;

        // The worksharing hook is removed from the remembered source rather than from
        // application.ControlledApplication. The source is then cleared so that, after a fresh
        // Attach, the next qualifying idle hooks it again.
        if (_worksharingSource is { } source)
        {
            source.DocumentWorksharingEnabled -= OnDocumentWorksharingEnabled;
            _worksharingSource = null;
        }

        application
            .ControlledApplication
            .DocumentSynchronizingWithCentral -= OnDocumentSynchronizingWithCentral;
    }

    /// <summary>
    /// Nulling each event drops every handler a payload added in one step, without the payload
    /// having to unsubscribe. The host subscriptions made by Attach stay, so what Revit has
    /// subscribed does not change when the payload is swapped.
    /// </summary>
    public void DetachPayloadHandlers()
    {
        Idling = null;
        SelectionChanged = null;
        ViewActivated = null;
        DialogBoxShowing = null;
        DocumentOpened = null;
        DocumentCreated = null;
        DocumentClosing = null;
        DocumentClosed = null;
        DocumentChanged = null;
        DocumentSaved = null;
        DocumentSavedAs = null;
        DocumentWorksharingEnabled = null;
        DocumentSynchronizingWithCentral = null;
    }

    private void OnIdling(object? sender, IdlingEventArgs args)
    {
        // Hooks worksharing only when the sender is a UIApplication with a non-null Application.
        // Until such an idle arrives, the check repeats on every idle; after it succeeds, the
        // non-null field skips it.
        if (_worksharingSource is null && sender is UIApplication app && app.Application is { } revit)
        {
            revit.DocumentWorksharingEnabled += OnDocumentWorksharingEnabled;
            _worksharingSource = revit;
        }

        // Payload Idling handlers run after the worksharing hook is in place. When no handler is
        // attached, the null-conditional call forwards nothing, as in every forwarder below.
        Idling?.Invoke(sender, args);
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs args)
    {
        SelectionChanged?.Invoke(sender, args);
    }

    private void OnViewActivated(object? sender, ViewActivatedEventArgs args)
    {
        ViewActivated?.Invoke(sender, args);
    }

    private void OnDialogBoxShowing(object? sender, DialogBoxShowingEventArgs args)
    {
        DialogBoxShowing?.Invoke(sender, args);
    }

    private void OnDocumentOpened(object? sender, DocumentOpenedEventArgs args)
    {
        DocumentOpened?.Invoke(sender, args);
    }

    private void OnDocumentCreated(object? sender, DocumentCreatedEventArgs args)
    {
        DocumentCreated?.Invoke(sender, args);
    }

    private void OnDocumentClosing(object? sender, DocumentClosingEventArgs args)
    {
        DocumentClosing?.Invoke(sender, args);
    }

    private void OnDocumentClosed(object? sender, DocumentClosedEventArgs args)
    {
        DocumentClosed?.Invoke(sender, args);
    }

    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs args)
    {
        DocumentChanged?.Invoke(sender, args);
    }

    private void OnDocumentSaved(object? sender, DocumentSavedEventArgs args)
    {
        DocumentSaved?.Invoke(sender, args);
    }

    private void OnDocumentSavedAs(object? sender, DocumentSavedAsEventArgs args)
    {
        DocumentSavedAs?.Invoke(sender, args);
    }

    private void OnDocumentWorksharingEnabled(
        object? sender,
        DocumentWorksharingEnabledEventArgs args
    )
    {
        DocumentWorksharingEnabled?.Invoke(sender, args);
    }

    private void OnDocumentSynchronizingWithCentral(
        object? sender,
        DocumentSynchronizingWithCentralEventArgs args
    )
    {
        DocumentSynchronizingWithCentral?.Invoke(sender, args);
    }
}
