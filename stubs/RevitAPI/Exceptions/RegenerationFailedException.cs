// Stand-in for Revit's API (Autodesk.Revit.Exceptions): a failed regeneration of the model.
namespace Autodesk.Revit.Exceptions;

public partial class RegenerationFailedException : ApplicationException
{
    public RegenerationFailedException() { }
    public RegenerationFailedException(string message) : base(message) { }
    public RegenerationFailedException(string message, Exception innerException) : base(message, innerException) { }
}
