using System;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RevitAddin.Loader;

/// <summary>
/// Revit events raised on the main thread.
///
/// The loader is the only code that subscribes them. It forwards each one to whichever
/// payload currently owns the feature, so swapping the payload never changes what Revit
/// has subscribed.
/// </summary>
public interface IRevitEvents
{
    /// <summary>
    /// RevitEventHub.DetachPayloadHandlers clears every subscription on these events at once, so a
    /// stopping payload's handlers are dropped even if it never unsubscribes.
    /// </summary>
    event EventHandler<IdlingEventArgs>? Idling;
    event EventHandler<SelectionChangedEventArgs>? SelectionChanged;
    event EventHandler<ViewActivatedEventArgs>? ViewActivated;
    event EventHandler<DialogBoxShowingEventArgs>? DialogBoxShowing;

    event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;
    event EventHandler<DocumentCreatedEventArgs>? DocumentCreated;
    event EventHandler<DocumentClosingEventArgs>? DocumentClosing;
    event EventHandler<DocumentClosedEventArgs>? DocumentClosed;
    event EventHandler<DocumentChangedEventArgs>? DocumentChanged;
    event EventHandler<DocumentSavedEventArgs>? DocumentSaved;
    event EventHandler<DocumentSavedAsEventArgs>? DocumentSavedAs;
    /// <summary>
    /// In RevitEventHub this is hooked only on the first Idling, so a worksharing change before
    /// then reaches no payload.
    /// </summary>
    event EventHandler<DocumentWorksharingEnabledEventArgs>? DocumentWorksharingEnabled;
    event EventHandler<DocumentSynchronizingWithCentralEventArgs>? DocumentSynchronizingWithCentral;
}
