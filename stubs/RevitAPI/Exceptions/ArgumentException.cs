// Stand-in for Revit's API (Autodesk.Revit.Exceptions): a wrong argument to a Revit API call.
namespace Autodesk.Revit.Exceptions;

public partial class ArgumentException : ApplicationException
{
    public ArgumentException() { }
    public ArgumentException(string message) : base(message) { }
    public ArgumentException(string message, Exception innerException) : base(message, innerException) { }
    public ArgumentException(string message, string paramName) : base(message) => ParamName = paramName;

    public string? ParamName { get; }
}
