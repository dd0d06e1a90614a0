// Stand-in for Revit's API (Autodesk.Revit.DB.Electrical): cable trays, conduits and their types.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Electrical;

public partial class CableTray : MEPCurve
{
    protected CableTray() { }

    public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId)
    {
        if (document.GetElement(cableTrayType) is not CableTrayType) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a cable tray type.");
        CableTray tray = Make<CableTray>(document, BuiltInCategory.OST_CableTrayCenterLine, Domain.DomainCableTrayConduit, cableTrayType, ElementId.InvalidElementId, levelId, startPoint, endPoint);
        tray.Set("Category", (long)BuiltInCategory.OST_CableTray);
        tray.DeclareParameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, StorageType.Double, 300 / 304.8);
        tray.DeclareParameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, StorageType.Double, 100 / 304.8);
        tray.DeclareParameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, StorageType.Double, 300 / 304.8);
        tray.DeclareParameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, StorageType.Double, 100 / 304.8);
        return tray;
    }
}

public partial class CableTrayType : MEPCurveType
{
    protected CableTrayType() { }
}

public partial class Conduit : MEPCurve
{
    protected Conduit() { }

    public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId)
    {
        if (document.GetElement(conduitType) is not ConduitType) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a conduit type.");
        Conduit conduit = Make<Conduit>(document, BuiltInCategory.OST_ConduitCenterLine, Domain.DomainCableTrayConduit, conduitType, ElementId.InvalidElementId, levelId, startPoint, endPoint);
        conduit.Set("Category", (long)BuiltInCategory.OST_Conduit);
        conduit.DeclareParameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, StorageType.Double, 21 / 304.8);
        conduit.DeclareParameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, StorageType.Double, 21 / 304.8);
        return conduit;
    }
}

public partial class ConduitType : MEPCurveType
{
    protected ConduitType() { }
}
