// Stand-in for Revit's API (Autodesk.Revit.DB.Events): the arguments of FailuresProcessing, raised when
// a committing transaction still has failures after its preprocessor.
namespace Autodesk.Revit.DB.Events;

public partial class FailuresProcessingEventArgs : RevitAPIEventArgs
{
    private readonly FailuresAccessor _accessor;
    private FailureProcessingResult _result = FailureProcessingResult.Continue;

    internal FailuresProcessingEventArgs(FailuresAccessor accessor) => _accessor = accessor;

    public FailuresAccessor GetFailuresAccessor() => _accessor;
    public void SetProcessingResult(FailureProcessingResult result) => _result = result;
    public FailureProcessingResult GetProcessingResult() => _result;
}
