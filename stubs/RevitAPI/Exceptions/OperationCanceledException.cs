// Stand-in for Revit's API (Autodesk.Revit.Exceptions): an operation the user cancelled.
namespace Autodesk.Revit.Exceptions;

public partial class OperationCanceledException : ApplicationException
{
    public OperationCanceledException() { }
    public OperationCanceledException(string message) : base(message) { }
    public OperationCanceledException(string message, Exception innerException) : base(message, innerException) { }
}
