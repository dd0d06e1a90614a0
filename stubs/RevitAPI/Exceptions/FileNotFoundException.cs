// Stand-in for Revit's API (Autodesk.Revit.Exceptions): a file Revit could not find.
namespace Autodesk.Revit.Exceptions;

public partial class FileNotFoundException : ApplicationException
{
    public FileNotFoundException() { }
    public FileNotFoundException(string message) : base(message) { }
    public FileNotFoundException(string message, Exception innerException) : base(message, innerException) { }
}
