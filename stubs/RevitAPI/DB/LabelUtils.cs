// Stand-in for Revit's API (Autodesk.Revit.DB): user-visible names of built-in things.
namespace Autodesk.Revit.DB;

public static partial class LabelUtils
{
    public static string GetLabelFor(BuiltInParameter builtInParameter) => ParameterNames.Of(builtInParameter);
    public static string GetLabelFor(BuiltInCategory builtInCategory) => Category.NameOf(builtInCategory);
}
