// Stand-in for Revit's API (Autodesk.Revit.Exceptions): a call Revit does not allow in the current state.
namespace Autodesk.Revit.Exceptions;

public partial class InvalidOperationException : ApplicationException
{
    public InvalidOperationException() { }
    public InvalidOperationException(string message) : base(message) { }
    public InvalidOperationException(string message, Exception innerException) : base(message, innerException) { }
}
