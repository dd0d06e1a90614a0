using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The views currently open in Revit's interface. Read from the API and acted
/// on through it.
/// </summary>
public static class RevitOpenViews
{
    /// <summary>
    /// One view window Revit has open.
    /// </summary>
    public sealed record OpenView(long Id, string Name, string ViewType, bool IsActive);

    /// <summary>All views Revit has open, with the active view flagged.</summary>
    public static IReadOnlyList<OpenView> List(UIDocument uiDocument, ILogger log)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);
        ArgumentNullException.ThrowIfNull(log);

        // Read once, before the loop. If it cannot be read it comes back invalid, so no view in
        // the list is flagged active.
        var activeId = ActiveViewId(uiDocument, log);
        var document = uiDocument.Document;

        var views = new List<OpenView>();
        foreach (var uiView in uiDocument.GetOpenUIViews())
        {
            var viewId = uiView.ViewId;
            // Each open window gives one entry, in Revit's order, including windows whose view
            // cannot be resolved.
            views.Add(Describe(document, viewId, isActive: viewId == activeId));
        }

        return views;
    }

    /// <summary>
    /// Brings the view to the front. Returns the failure message rather than
    /// letting it escape: activating a cached id is a good request, and Revit's
    /// refusal of it is part of the answer, not a reason to take the add-in down.
    /// </summary>
    public static string? Activate(UIDocument uiDocument, View view, ILogger log)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);
        ArgumentNullException.ThrowIfNull(view);
        ArgumentNullException.ThrowIfNull(log);

        try
        {
            uiDocument.ActiveView = view;
            return null;
        }
        catch (Exception exception)
        {
            log.Warning(exception, "[views] could not activate '{Name}' ({Id})",
                view.Name, view.Id.Value);
            // A null return means the view was activated. Any text is Revit's refusal, which has
            // already been logged.
            return exception.Message;
        }
    }

    /// <summary>
    /// Closes every open view except the active one, and reports what it closed.
    /// Revit always keeps at least one window, so this stops short of closing
    /// the last: the document itself must stay open.
    /// </summary>
    public static IReadOnlyList<OpenView> CloseInactive(UIDocument uiDocument, ILogger log)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);
        ArgumentNullException.ThrowIfNull(log);

        var activeId = ActiveViewId(uiDocument, log);
        if (activeId == ElementId.InvalidElementId)
        {
            // Nothing to be active means no view we could spare, and no view we
            // may close. Closing blind would be no better than not answering.
            log.Warning("[views] no identifiable active view; closing nothing");
            return Array.Empty<OpenView>();
        }

        var document = uiDocument.Document;
        var windows = uiDocument.GetOpenUIViews();
        // Counts down only on successful closes. A window Revit refused to close still counts as
        // open, so the last remaining window is never closed, even when the active view is not
        // among them.
        var stillOpen = windows.Count;

        var closed = new List<OpenView>();
        foreach (var uiView in windows)
        {
            var viewId = uiView.ViewId;
            if (!MayClose(viewId, activeId, stillOpen))
            {
                continue;
            }

            // Describe before closing: the view may be unreadable afterwards.
            var description = Describe(document, viewId, isActive: false);
            if (TryClose(uiView, description, log))
            {
                stillOpen--;
                closed.Add(description);
            }
        }

        // Remaining is the window count before closing minus the successful closes; e.g. 5 open
        // and 3 closed reports 2.
        log.Information("[views] closed {Closed} inactive view(s) of '{Document}'; {Remaining} left open",
            closed.Count, document.Title, stillOpen);
        return closed;
    }

    /// <summary>
    /// The two guards of <see cref="CloseInactive"/>, kept on their own so they
    /// are decidable without a Revit window to close: the active view, and the
    /// last one — which is what keeps the document itself open.
    /// </summary>
    private static bool MayClose(ElementId viewId, ElementId activeId, int stillOpen) =>
        viewId != activeId && stillOpen > 1;

    /// <summary>
    /// Returns false rather than throwing, so one window Revit refuses to close does not stop
    /// CloseInactive from trying the rest.
    /// </summary>
    private static bool TryClose(Autodesk.Revit.UI.UIView uiView, OpenView view, ILogger log)
    {
        try
        {
            uiView.Close();
            return true;
        }
        catch (Exception exception)
        {
            log.Warning(exception, "[views] could not close '{Name}' ({Id}); leaving it open",
                view.Name, view.Id);
            return false;
        }
    }

    private static OpenView Describe(Document document, ElementId viewId, bool isActive)
    {
        // The element behind a window is a View in practice; if Revit ever
        // reports a window whose view it cannot resolve, say so rather than
        // drop the window.
        var view = document.GetElement(viewId) as View;

        return new OpenView(
            Id: viewId.Value,
            Name: view?.Name ?? string.Empty,
            ViewType: view is null ? "Unknown" : view.ViewType.ToString(),
            IsActive: isActive);
    }

    /// <summary>
    /// Never throws. A missing active view and a failed read both come back as InvalidElementId,
    /// which CloseInactive treats as reason to close nothing.
    /// </summary>
    private static ElementId ActiveViewId(UIDocument uiDocument, ILogger log)
    {
        try
        {
            return uiDocument.ActiveView?.Id ?? ElementId.InvalidElementId;
        }
        catch (Exception exception)
        {
            log.Warning(exception, "[views] could not read the active view");
            return ElementId.InvalidElementId;
        }
    }
}
