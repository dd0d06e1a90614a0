// Stand-in for Revit's API (Autodesk.Revit.Exceptions): a change to a document with no open transaction.
namespace Autodesk.Revit.Exceptions;

public partial class ModificationOutsideTransactionException : InvalidOperationException
{
    public ModificationOutsideTransactionException() { }
    public ModificationOutsideTransactionException(string message) : base(message) { }
    public ModificationOutsideTransactionException(string message, Exception innerException) : base(message, innerException) { }
}
