// Stand-in for Revit's API (Autodesk.Revit.DB): who holds an element of a workshared document.
namespace Autodesk.Revit.DB;

public enum CheckoutStatus
{
    OwnedByOtherUser,
    OwnedByCurrentUser,
    NotOwned,
}
