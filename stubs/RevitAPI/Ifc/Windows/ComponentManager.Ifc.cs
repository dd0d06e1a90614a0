// Stand-in for Revit's AdWindows (Autodesk.Windows): the event raised after a ribbon item's command ran.
namespace Autodesk.Windows;

public static partial class ComponentManager
{
    public static event EventHandler<RibbonItemExecutedEventArgs>? ItemExecuted;

    /// <summary>Raised by the host after it ran a ribbon button's command.</summary>
    internal static void RaiseItemExecuted(object? item) => ItemExecuted?.Invoke(null, new RibbonItemExecutedEventArgs(item));
}

public partial class RibbonItemExecutedEventArgs : EventArgs
{
    internal RibbonItemExecutedEventArgs(object? item) => Item = item;
    public object? Item { get; }
}
