// Stand-in for Revit's API (Autodesk.Revit.UI): the host's closing event, raised by the host before shutdown.
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public partial class UIControlledApplication
{
    public event EventHandler<ApplicationClosingEventArgs>? ApplicationClosing;

    internal void RaiseApplicationClosing() => ApplicationClosing?.Invoke(this, new ApplicationClosingEventArgs());
}
