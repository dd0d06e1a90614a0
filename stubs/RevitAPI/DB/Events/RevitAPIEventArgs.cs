// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the base of the host's event arguments.
namespace Autodesk.Revit.DB.Events;

public partial class RevitAPIEventArgs : EventArgs
{
    public RevitAPIEventArgs() { }
    public RevitAPIEventArgs(bool cancellable) => Cancellable = cancellable;

    public bool Cancellable { get; }
    private bool _cancelled;
    public bool IsCancelled() => _cancelled;

    /// <summary>Cancels the operation the event announces (only pre-events are cancellable).</summary>
    public void Cancel()
    {
        if (!Cancellable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This event cannot be cancelled.");
        _cancelled = true;
    }

    public bool IsCancellable => Cancellable;
}
