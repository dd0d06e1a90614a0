// Stand-in for Revit's API (Autodesk.Revit.UI.Events): how the view activation ended.
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Events;

public partial class ViewActivatedEventArgs
{
    public RevitAPIEventStatus Status { get; internal set; } = RevitAPIEventStatus.Succeeded;
}
