/*
 * Defines a disposable WPF progress panel that can refresh, show completion and cap its width.
 */
using System.Windows;

namespace RevitAddin;

public interface IOperationProgressContent : IDisposable
{
    FrameworkElement Element { get; }
    FrameworkElement DragRegion { get; }
    bool Requested { get; }
    void Refresh();
    void ShowCompletion();
    void LimitWidth(double width);
}
