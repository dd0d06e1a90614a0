// Stand-in for Revit's API (Autodesk.Revit.DB.Mechanical): ducts, duct types, mechanical systems and their types.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical;

public partial class Duct : MEPCurve
{
    protected Duct() { }

    public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
    {
        if (document.GetElement(ductTypeId) is not Autodesk.Revit.DB.Mechanical.DuctType) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a duct type.");
        if (document.GetElement(systemTypeId) is not MechanicalSystemType) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a mechanical system type.");
        Duct duct = Make<Duct>(document, BuiltInCategory.OST_DuctCurves, Domain.DomainHvac, ductTypeId, systemTypeId, levelId, startPoint, endPoint);
        // Every new duct gets the same 400 by 300 mm size (stored in feet, since 304.8 mm make a
        // foot), whatever its duct type. Revit does not give every new duct a constant size.
        duct.DeclareParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, StorageType.Double, 400 / 304.8);
        duct.DeclareParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, StorageType.Double, 300 / 304.8);
        duct.DeclareParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, StorageType.ElementId, systemTypeId);
        return duct;
    }

    public DuctType DuctType => (DuctType)Document.GetElement(GetTypeId())!;
}

public partial class DuctType : MEPCurveType
{
    protected DuctType() { }
}

public partial class MechanicalSystem : MEPSystem
{
    internal MechanicalSystem() { }
}

public partial class MechanicalSystemType : MEPSystemType
{
    protected MechanicalSystemType() { }
}
