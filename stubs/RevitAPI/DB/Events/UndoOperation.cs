// Stand-in for Revit's API (Autodesk.Revit.DB.Events): what kind of change DocumentChanged reports.
namespace Autodesk.Revit.DB.Events;

public enum UndoOperation
{
    TransactionCommitted = 0,
    TransactionUndone = 1,
    TransactionRedone = 2,
    TransactionGroupRolledBack = 3,
    TransactionRolledBack = 4,
}
