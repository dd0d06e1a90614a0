using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace RevitAddin;

/// <summary>
/// A small window, owned by Revit's main window, that hosts the authoring UI's
/// web view outside the dockable pane.
/// </summary>
internal sealed class FloatingWindowSurface : IDraftPreviewSurface
{
    private readonly Window _window;
    private WebView2 _view;

    public FloatingWindowSurface(string title)
    {
        // CenterOwner can centre the window on Revit only when the owner handle below gets set.
        // Otherwise the window opens with no owner.
        _window = new Window
        {
            Title = title,
            Width = 1280,
            Height = 860,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Owned by Revit so it stays in front of it and closes when it does — a
        // free-floating window would strand itself once the model behind it goes.
        if (App.RevitMainWindowHandle != IntPtr.Zero)
        {
            new WindowInteropHelper(_window).Owner = App.RevitMainWindowHandle;
        }
        _window.Closed += (_, _) =>
        {
            // The view to dispose is whichever one the window holds when it closes,
            // not whatever a Show call captured earlier.
            _view?.Dispose();
            _view = null;
            Closed?.Invoke();
        };
    }

    public event Action Closed;

    public void Show(WebView2 view)
    {
        // The window takes the new view before the previous one is disposed, so it never displays
        // a disposed view.
        var previous = _view;
        _view = view;
        _window.Content = view;
        previous?.Dispose();

        // A window that is already showing is brought to the front instead.
        if (_window.IsVisible)
        {
            _window.Activate();
        }
        else
        {
            _window.Show();
        }
    }

    /// <summary>
    /// Closing runs the Closed handler, which disposes the current view and raises Closed.
    /// </summary>
    public void Close() => _window.Close();
}
