// Stand-in for Revit's API (Autodesk.Revit.DB.Mechanical): insulation placed on a duct.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical;

public partial class DuctInsulation : InsulationLiningBase
{
    protected DuctInsulation() { }

    public static DuctInsulation Create(Document document, ElementId ductOrFittingId, ElementId insulationTypeId, double thickness)
        => InsulationLinings.Make<DuctInsulation, Duct, DuctInsulationType>(document, ductOrFittingId, insulationTypeId, thickness, lining: false);
}
