using System.Windows;

namespace RevitAddin;

/// <summary>
/// The floating window that shows a running operation's progress content; the busy indicator
/// asks it to refresh on each tick.
/// </summary>
public sealed class OperationProgressWindow : Window
{
    private readonly IOperationProgressContent _content;

    public OperationProgressWindow(IOperationProgressContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        _content = content;
        Content = content.Element;
        SizeToContent = SizeToContent.WidthAndHeight;
        Closed += (_, _) => _content.Dispose();
    }

    /// <summary>
    /// The window comes up when its content asks to be shown; a request that ends is a completed
    /// update, which the content acknowledges until the next request.
    /// </summary>
    public void Refresh()
    {
        var wasRequested = _content.Requested;
        _content.Refresh();
        if (_content.Requested && !IsVisible) Show();
        else if (wasRequested && !_content.Requested) _content.ShowCompletion();
    }
}
