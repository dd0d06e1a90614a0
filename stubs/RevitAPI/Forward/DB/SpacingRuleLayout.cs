// Stand-in for Revit's API (Autodesk.Revit.DB): the layout of a curtain grid's spacing rule (the
// integer values the layout parameters hold).
namespace Autodesk.Revit.DB;

public enum SpacingRuleLayout
{
    None = 0,
    FixedDistance = 1,
    FixedNumber = 2,
    MaximumSpacing = 3,
    MinimumSpacing = 4,
}
