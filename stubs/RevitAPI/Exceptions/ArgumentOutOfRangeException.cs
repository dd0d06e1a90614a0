// Stand-in for Revit's API (Autodesk.Revit.Exceptions): an argument out of range.
namespace Autodesk.Revit.Exceptions;

public partial class ArgumentOutOfRangeException : ArgumentException
{
    public ArgumentOutOfRangeException() { }
    public ArgumentOutOfRangeException(string message) : base(message) { }
    public ArgumentOutOfRangeException(string message, Exception innerException) : base(message, innerException) { }
    public ArgumentOutOfRangeException(string paramName, string message) : base(message, paramName) { }
}
