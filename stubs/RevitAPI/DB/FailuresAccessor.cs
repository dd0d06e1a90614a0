// Stand-in for Revit's API (Autodesk.Revit.DB): the failures of a transaction, given to its failure preprocessor.
namespace Autodesk.Revit.DB;

public partial class FailuresAccessor
{
}
