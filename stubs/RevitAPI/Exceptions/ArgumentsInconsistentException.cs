// Stand-in for Revit's API (Autodesk.Revit.Exceptions): arguments that do not fit together.
namespace Autodesk.Revit.Exceptions;

public partial class ArgumentsInconsistentException : ArgumentException
{
    public ArgumentsInconsistentException() { }
    public ArgumentsInconsistentException(string message) : base(message) { }
    public ArgumentsInconsistentException(string message, Exception innerException) : base(message, innerException) { }
}
