// Stand-in for Revit's API (Autodesk.Revit.DB): the ids of the cut failures the project names.
namespace Autodesk.Revit.DB;

public static partial class BuiltInFailures
{
    public static partial class CutFailures
    {
        public static FailureDefinitionId CutoutNotCuttingAnything { get; } = new(new Guid("a7b0e6a2-8e5b-4d3a-9d0f-2f1e1c0b6a41"));
    }
}
