/*
 * Hosts a WebView2 preview as a document tab inside Revit's own AvalonDock tab row, reaching every
 * layout type and property by name through reflection. TryCreate walks the main window's WPF
 * visual tree to the docking manager, picks a document pane and builds a tab that is not yet
 * attached. Show attaches the tab and swaps its content. Removal, whether through Close or by the
 * user, funnels into OnRemoved, which tears down once and raises Closed. While attached, ribbon
 * commands run with the preview selected move focus back to a real view tab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using Autodesk.Windows;
using Microsoft.Web.WebView2.Wpf;
using RevitAddin.Core;
using RevitAddin.Loader;
using Serilog;
using UiThemeQuery = RevitAddin.Loader.RevitUiThemeQuery;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace RevitAddin;

/// <summary>Revit's document tab row, reached by AvalonDock's layout model.</summary>
internal sealed class RevitViewTabSurface : IDraftPreviewSurface
{
    /// <summary>
    /// Prefix for full type names, used both to look types up in the docking manager's assembly and
    /// to compare against runtime FullName values.
    /// </summary>
    private const string LayoutNamespace = "Xceed.Wpf.AvalonDock.Layout.";
    private const string ContentId = "FennoRa.DraftPreview";

    private readonly object _layoutRoot;
    private readonly object _pane;
    private readonly object _tab;
    private readonly PropertyInfo _containerChildren;
    private readonly ILogger _log;
    private WebView2? _view;
    /// <summary>
    /// Set by OnRemoved so teardown and Closed run at most once, even if both Close and a Parent
    /// change reach it.
    /// </summary>
    private bool _closed;

    private RevitViewTabSurface(object layoutRoot, object pane, object tab, PropertyInfo containerChildren, ILogger log)
    {
        _layoutRoot = layoutRoot;
        _pane = pane;
        _tab = tab;
        _containerChildren = containerChildren;
        _log = log;
    }

    public event Action? Closed;

    /// <summary>Borrows Revit's own tab row, or returns null when the shape differs.</summary>
    public static RevitViewTabSurface? TryCreate(nint revitMainWindow, ILogger log)
    {
        try
        {
            // FromHwnd yields null for a handle with no WPF source, which leads to the not-found
            // path.
            Visual? mainVisual = HwndSource.FromHwnd(revitMainWindow)?.RootVisual;
            DependencyObject? dockingManager = mainVisual is null
                ? null
                : FindVisual(mainVisual, "Xceed.Wpf.AvalonDock.DockingManager");
            if (dockingManager is null)
            {
                log.Warning("[preview] Revit's view-tab row was not found; the Draft Preview opens in its own window.");
                return null;
            }

            Assembly layoutAssembly = dockingManager.GetType().Assembly;
            // A missing property makes Get throw NullReferenceException, which the filter below
            // turns into a null result.
            object layoutRoot = Get(dockingManager, "Layout")!;
            // Children is read through the ILayoutContainer interface, so one PropertyInfo serves
            // every container type Descendants meets.
            PropertyInfo containerChildren = layoutAssembly
                .GetType(LayoutNamespace + "ILayoutContainer", throwOnError: true)!
                .GetProperty("Children")!;
            var panes = Descendants(layoutRoot, containerChildren)
                .Where(element => element.GetType().FullName == LayoutNamespace + "LayoutDocumentPane")
                .ToList();
            // Prefers the pane holding the selected tab; otherwise takes the first pane in
            // depth-first order.
            object? pane = panes.FirstOrDefault(p => Children(p).Any(t => Get(t, "IsSelected") is true))
                ?? panes.FirstOrDefault();
            if (pane is null)
            {
                log.Warning("[preview] Revit's view-tab row has no tab pane; the Draft Preview opens in its own window.");
                return null;
            }

            // The tab is only built here; Show adds it to the pane on first use.
            object tab = Activator.CreateInstance(
                layoutAssembly.GetType(LayoutNamespace + "LayoutDocument", throwOnError: true)!)!;
            Set(tab, "Title", "Draft Preview");
            Set(tab, "ContentId", ContentId);
            // mainVisual cannot be null here, since the docking manager was found beneath it.
            Set(tab, "IconSource", Icon(pane, mainVisual!));
            return new RevitViewTabSurface(layoutRoot, pane, tab, containerChildren, log);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or MemberAccessException
            or TargetException or TargetInvocationException or TypeLoadException or NullReferenceException
            or InvalidCastException)
        {
            log.Warning(e, "[preview] Revit's view-tab row did not look as expected; the Draft Preview opens in its own window.");
            return null;
        }
    }

    public void Show(WebView2 view)
    {
        // The new view is assigned before the old one is disposed, so the tab never holds a
        // disposed control.
        WebView2? stale = _view;
        _view = view;
        Set(_tab, "Content", view);
        stale?.Dispose();

        // A null Parent means the tab is not in the pane, so adding and subscribing happen only
        // then, and a repeated Show does not subscribe twice.
        if (Get(_tab, "Parent") is null)
        {
            ((IList)Get(_pane, "Children")!).Add(_tab);
            ((INotifyPropertyChanged)_tab).PropertyChanged += OnTabPropertyChanged;
            ComponentManager.ItemExecuted += OnRibbonCommand;
        }
        Set(_tab, "IsActive", true);
    }

    public void Close()
    {
        // An unattached tab produces no Parent change to react to, so teardown runs directly.
        if (Get(_tab, "Parent") is null)
        {
            OnRemoved();
            return;
        }

        // Calls the parameterless LayoutDocument.Close; the resulting Parent change reaches
        // OnTabPropertyChanged, which runs the teardown.
        _tab.GetType().GetMethod("Close", Type.EmptyTypes)!.Invoke(_tab, null);
    }

    private void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change to a non-null Parent leaves the preview alive; only losing its parent counts as
        // removal.
        if (e.PropertyName == "Parent" && Get(_tab, "Parent") is null)
        {
            OnRemoved();
        }
    }

    private void OnRemoved()
    {
        if (_closed)
        {
            return;
        }

        // Handlers are detached and content cleared before the view is disposed, and Closed fires
        // last, once all state is reset.
        _closed = true;
        ((INotifyPropertyChanged)_tab).PropertyChanged -= OnTabPropertyChanged;
        ComponentManager.ItemExecuted -= OnRibbonCommand;
        Set(_tab, "Content", null);
        _view?.Dispose();
        _view = null;
        _log.Information("[preview] The Draft Preview tab was removed.");
        Closed?.Invoke();
    }

    /// <summary>
    /// After a ribbon command runs while the Preview tab is selected, activates the view tab chosen
    /// from the tabs' last activation times.
    /// </summary>
    private void OnRibbonCommand(object? sender, EventArgs e)
    {
        // Commands run while another tab is selected are left alone.
        if (Get(_tab, "IsSelected") is not true)
        {
            return;
        }

        IEnumerable<object> tabs = Descendants(_layoutRoot, _containerChildren)
            .Where(element => element.GetType().FullName == LayoutNamespace + "LayoutDocument");
        // Each document tab is paired with its last activation time and whether it is the preview;
        // a null choice activates nothing.
        object? toReturnTo = DraftPreviewTabLayout.ViewToReturnTo(tabs.Select(tab => new ViewTabCandidate<object>(
            tab,
            (DateTime?)Get(tab, "LastActivationTimeStamp"),
            tab == _tab)));
        if (toReturnTo is not null)
        {
            Set(toReturnTo, "IsActive", true);
        }
    }

    /// <summary>The ribbon logo, sized after the pane's other tab icons and for this display's scaling.</summary>
    private static ImageSource Icon(object pane, Visual root)
    {
        // The first sibling tab with an image icon sets the size; with none, IconSide receives
        // nulls.
        ImageSource? other = Children(pane).Select(tab => Get(tab, "IconSource") as ImageSource)
            .FirstOrDefault(i => i is not null);
        double side = DraftPreviewTabLayout.IconSide(other?.Width, other?.Height);
        // At 150% scaling a side of 16 gives a 24 by 24 pixel bitmap at 144 DPI, so it still spans
        // 16 device-independent units.
        DpiScale dpi = VisualTreeHelper.GetDpi(root);
        var drawing = new DrawingVisual();
        using (DrawingContext ink = drawing.RenderOpen())
        {
            ink.DrawImage(RibbonIcon.Logo(UiThemeQuery.IsLight()), new Rect(0, 0, side, side));
        }

        var icon = new RenderTargetBitmap(
            (int)Math.Ceiling(side * dpi.DpiScaleX),
            (int)Math.Ceiling(side * dpi.DpiScaleY),
            96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY,
            PixelFormats.Pbgra32);
        icon.Render(drawing);
        // Freezing makes the bitmap read-only and usable from other threads.
        icon.Freeze();
        return icon;
    }

    /// <summary>The documents Revit keeps in a pane.</summary>
    private static IEnumerable<object> Children(object pane) => ((IEnumerable)Get(pane, "Children")!).Cast<object>();

    /// <summary>Every element of a layout: containers reach their children through the container's Children property.</summary>
    private static IEnumerable<object> Descendants(object element, PropertyInfo containerChildren)
    {
        // Elements that are not containers yield nothing, which ends the recursion.
        if (!containerChildren.DeclaringType!.IsInstanceOfType(element))
        {
            yield break;
        }

        // Pre-order depth-first: each child comes before its own descendants.
        foreach (object child in ((IEnumerable)containerChildren.GetValue(element)!).Cast<object>())
        {
            yield return child;
            foreach (object descendant in Descendants(child, containerChildren))
            {
                yield return descendant;
            }
        }
    }

    private static DependencyObject? FindVisual(DependencyObject node, string typeName)
    {
        // Matches the exact full type name, so subclasses are not found.
        if (node.GetType().FullName == typeName)
        {
            return node;
        }

        // Depth-first over the visual tree, returning the first match.
        for (int i = VisualTreeHelper.GetChildrenCount(node), n = 0; n < i; n++)
        {
            DependencyObject? found = FindVisual(VisualTreeHelper.GetChild(node, n), typeName);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Looks up a public property by name; a missing one throws NullReferenceException, caught only
    /// inside TryCreate.
    /// </summary>
    private static object? Get(object target, string property) =>
        target.GetType().GetProperty(property)!.GetValue(target);

    private static void Set(object target, string property, object? value) =>
        target.GetType().GetProperty(property)!.SetValue(target, value);
}
