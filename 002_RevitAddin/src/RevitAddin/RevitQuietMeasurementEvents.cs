/*
 * Wraps another event source and forwards every subscription to it. DocumentChanged handlers are
 * not subscribed directly: each one is first wrapped together with
 * RevitTypeMeasurementQuiet.Unless, and the wrapper is what the inner source receives. On removal
 * the wrapper is looked up again from the caller's original handler, so callers unsubscribe with
 * the same delegate they added. Every other event passes the caller's handler through unchanged.
 */
using System;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using RevitAddin.Core;
using RevitAddin.Loader;

namespace RevitAddin;

/// <summary>Hides only internal readback changed events from the driver.</summary>
internal sealed class RevitQuietMeasurementEvents : IRevitEvents
{
    /// <summary>
    /// The wrapped source that every subscription, wrapped or not, is forwarded to.
    /// </summary>
    private readonly IRevitEvents _inner;
    public RevitQuietMeasurementEvents(IRevitEvents inner) => _inner = inner;

    /// <summary>
    /// Maps each caller handler to the wrapper that the inner source holds, because removing the
    /// caller's own delegate from the inner source would not match the wrapper.
    /// </summary>
    private readonly WrappedSubscriptions<EventHandler<DocumentChangedEventArgs>> _wrapped = new();
    public event EventHandler<DocumentChangedEventArgs> DocumentChanged
    {
        add
        {
            // Null handlers are ignored, so no wrapper is built around null.
            if (value is not null)
                _inner.DocumentChanged += _wrapped.Add(value, RevitTypeMeasurementQuiet.Unless);
        }
        remove
        {
            // When no wrapper is found for the handler, Remove yields null and the inner source is
            // left unchanged.
            if (value is not null && _wrapped.Remove(value) is { } filtered)
                _inner.DocumentChanged -= filtered;
        }
    }
    /// <summary>
    /// From here on, events are forwarded unchanged, so ordinary delegate equality on the inner
    /// source handles removal.
    /// </summary>
    public event EventHandler<IdlingEventArgs> Idling
    {
        add => _inner.Idling += value;
        remove => _inner.Idling -= value;
    }

    public event EventHandler<SelectionChangedEventArgs> SelectionChanged
    {
        add => _inner.SelectionChanged += value;
        remove => _inner.SelectionChanged -= value;
    }

    public event EventHandler<ViewActivatedEventArgs> ViewActivated
    {
        add => _inner.ViewActivated += value;
        remove => _inner.ViewActivated -= value;
    }
    public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing
    {
        add => _inner.DialogBoxShowing += value;
        remove => _inner.DialogBoxShowing -= value;
    }
    public event EventHandler<DocumentOpenedEventArgs> DocumentOpened
    {
        add => _inner.DocumentOpened += value;
        remove => _inner.DocumentOpened -= value;
    }
    public event EventHandler<DocumentCreatedEventArgs> DocumentCreated
    {
        add => _inner.DocumentCreated += value;
        remove => _inner.DocumentCreated -= value;
    }
    public event EventHandler<DocumentClosingEventArgs> DocumentClosing
    {
        add => _inner.DocumentClosing += value;
        remove => _inner.DocumentClosing -= value;
    }
    public event EventHandler<DocumentClosedEventArgs> DocumentClosed
    {
        add => _inner.DocumentClosed += value;
        remove => _inner.DocumentClosed -= value;
    }
    public event EventHandler<DocumentSavedEventArgs> DocumentSaved
    {
        add => _inner.DocumentSaved += value;
        remove => _inner.DocumentSaved -= value;
    }
    public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs
    {
        add => _inner.DocumentSavedAs += value;
        remove => _inner.DocumentSavedAs -= value;
    }
    public event EventHandler<DocumentWorksharingEnabledEventArgs> DocumentWorksharingEnabled
    {
        add => _inner.DocumentWorksharingEnabled += value;
        remove => _inner.DocumentWorksharingEnabled -= value;
    }
    public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral
    {
        add => _inner.DocumentSynchronizingWithCentral += value;
        remove => _inner.DocumentSynchronizingWithCentral -= value;
    }
}
