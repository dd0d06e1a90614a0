// Stand-in for Revit's API (Autodesk.Revit.DB): what a table cell holds.
namespace Autodesk.Revit.DB;

public enum CellType
{
    Text = 0,
    Parameter = 1,
    ParameterText = 2,
    CalculatedValue = 3,
    CombinedParameter = 4,
    Inherited = 5,
}
