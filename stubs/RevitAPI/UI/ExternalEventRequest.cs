// Stand-in for Revit's API (Autodesk.Revit.UI): the answer to ExternalEvent.Raise.
namespace Autodesk.Revit.UI;

public enum ExternalEventRequest
{
    Accepted,
    Pending,
    Denied,
    TimedOut,
}
