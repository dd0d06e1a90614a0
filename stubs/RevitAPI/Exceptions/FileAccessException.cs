// Stand-in for Revit's API (Autodesk.Revit.Exceptions): a file Revit could not read or write.
namespace Autodesk.Revit.Exceptions;

public partial class FileAccessException : ApplicationException
{
    public FileAccessException() { }
    public FileAccessException(string message) : base(message) { }
    public FileAccessException(string message, Exception innerException) : base(message, innerException) { }
}
