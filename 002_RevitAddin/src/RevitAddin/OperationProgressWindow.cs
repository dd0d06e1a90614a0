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

    public void Refresh() => _content.Refresh();
}
