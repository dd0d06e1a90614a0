// Stand-in for Revit's API (Autodesk.Revit.DB.Mechanical): lining placed in a duct.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical;

public partial class DuctLining : InsulationLiningBase
{
    protected DuctLining() { }

    public static DuctLining Create(Document document, ElementId ductOrFittingId, ElementId liningTypeId, double thickness)
        => InsulationLinings.Make<DuctLining, Duct, DuctLiningType>(document, ductOrFittingId, liningTypeId, thickness, lining: true);
}
