// Stand-in for Revit's API (Autodesk.Revit.UI.Events): the host went idle.
namespace Autodesk.Revit.UI.Events;

public partial class IdlingEventArgs : EventArgs
{
    /// <summary>Asks the host to raise Idling again soon even without user input.</summary>
    public void SetRaiseWithoutDelay() => RaiseWithoutDelay = true;

    internal bool RaiseWithoutDelay { get; private set; }
}
