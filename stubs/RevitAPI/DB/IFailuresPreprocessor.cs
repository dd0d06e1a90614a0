// Stand-in for Revit's API (Autodesk.Revit.DB): a hook that sees a transaction's failures when it commits.
namespace Autodesk.Revit.DB;

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}
