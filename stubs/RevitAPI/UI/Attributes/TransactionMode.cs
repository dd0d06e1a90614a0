// Stand-in for Revit's API (Autodesk.Revit.Attributes): the transaction modes of a command.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode
{
    Manual = 1,
    ReadOnly = 2,
}
