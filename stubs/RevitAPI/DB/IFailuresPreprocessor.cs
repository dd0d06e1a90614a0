// Stand-in for Revit's API (Autodesk.Revit.DB): a hook that sees a transaction's failures on commit.
namespace Autodesk.Revit.DB;

public interface IFailuresPreprocessor
{
}
