// Stand-in for Revit's API (Autodesk.Revit.DB.Mechanical): a new duct system type.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical;

public partial class MechanicalSystemType
{
    public static MechanicalSystemType Create(Document document, MEPSystemClassification systemClassification, string name)
    {
        if (systemClassification is not (MEPSystemClassification.SupplyAir or MEPSystemClassification.ReturnAir or MEPSystemClassification.ExhaustAir))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A duct system type needs an air classification.");
        return MEPSystemTypes.Make<MechanicalSystemType>(document, "Duct System", name, BuiltInCategory.OST_DuctSystem, systemClassification);
    }
}
