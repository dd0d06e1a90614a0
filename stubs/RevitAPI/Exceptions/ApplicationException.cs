// Stand-in for Revit's API (Autodesk.Revit.Exceptions): an error the Revit API reports.
namespace Autodesk.Revit.Exceptions;

public partial class ApplicationException : System.ApplicationException
{
    public ApplicationException() { }
    public ApplicationException(string message) : base(message) { }
    public ApplicationException(string message, Exception innerException) : base(message, innerException) { }
}
