// Stand-in for Revit's API (Autodesk.Revit.Exceptions): a model file Revit cannot read.
namespace Autodesk.Revit.Exceptions;

public partial class CorruptModelException : ApplicationException
{
    public CorruptModelException() { }
    public CorruptModelException(string message) : base(message) { }
    public CorruptModelException(string message, Exception innerException) : base(message, innerException) { }
}
