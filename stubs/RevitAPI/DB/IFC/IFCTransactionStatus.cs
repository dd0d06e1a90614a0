// Stand-in for Revit's API (Autodesk.Revit.DB.IFC): the state of an IFC transaction.
namespace Autodesk.Revit.DB.IFC;

public enum IFCTransactionStatus
{
    Uninitialized = 0,
    Started = 1,
    RolledBack = 2,
    Committed = 3,
}
