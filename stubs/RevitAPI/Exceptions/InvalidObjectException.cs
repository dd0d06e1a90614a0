// Stand-in for Revit's API (Autodesk.Revit.Exceptions): use of an element or object no longer valid.
namespace Autodesk.Revit.Exceptions;

public partial class InvalidObjectException : InvalidOperationException
{
    public InvalidObjectException() { }
    public InvalidObjectException(string message) : base(message) { }
    public InvalidObjectException(string message, Exception innerException) : base(message, innerException) { }
}
