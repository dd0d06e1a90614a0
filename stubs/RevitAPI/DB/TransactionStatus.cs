// Stand-in for Revit's API (Autodesk.Revit.DB): the state of a transaction.
namespace Autodesk.Revit.DB;

public enum TransactionStatus
{
    Uninitialized = 0,
    Started = 1,
    RolledBack = 2,
    Committed = 3,
    Pending = 4,
    Error = 5,
    Proceed = 6,
}
