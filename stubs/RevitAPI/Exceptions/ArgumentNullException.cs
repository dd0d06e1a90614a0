// Stand-in for Revit's API (Autodesk.Revit.Exceptions): a missing argument to a Revit API call.
namespace Autodesk.Revit.Exceptions;

public partial class ArgumentNullException : ArgumentException
{
    public ArgumentNullException() { }
    public ArgumentNullException(string message) : base(message) { }
    public ArgumentNullException(string message, Exception innerException) : base(message, innerException) { }
}
