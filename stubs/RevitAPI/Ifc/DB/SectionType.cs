// Stand-in for Revit's API (Autodesk.Revit.DB): the sections of a schedule's table.
namespace Autodesk.Revit.DB;

public enum SectionType
{
    None = -1,
    Header = 0,
    Body = 1,
    Summary = 2,
    Footer = 3,
}
