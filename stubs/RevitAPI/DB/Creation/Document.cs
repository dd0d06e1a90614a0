// Stand-in for Revit's API (Autodesk.Revit.Creation): the creation methods of a project document.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation;

public partial class Document
{
    internal Document(Autodesk.Revit.DB.Document document) => Owner = document;

    internal Autodesk.Revit.DB.Document Owner { get; }

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        => PlaceAtPoint(location, symbol, null, null, structuralType);

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        => PlaceAtPoint(location, symbol, null, level, structuralType);

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType)
        => PlaceAtPoint(location, symbol, host, null, structuralType);

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        => PlaceAtPoint(location, symbol, host, level, structuralType);

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host, StructuralType structuralType)
    {
        FamilyInstance instance = PlaceAtPoint(location, symbol, host, null, structuralType);
        Orient(instance, referenceDirection);
        return instance;
    }

    public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
    {
        if (!curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
        FamilyInstance instance = FamilyInstance.Place(Owner, symbol, structuralType, null, level);
        instance.SetLocationCurve(curve);
        return instance;
    }

    /// <summary>A face-based instance on a reference (a level's plane or a host's face).</summary>
    public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
    {
        // Only the element the reference names is used here, and the face it points to is ignored,
        // whereas Revit places the instance on that face of the host.
        Element host = Owner.GetElement(reference.ElementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not resolve.");
        FamilyInstance instance = PlaceAtPoint(location, symbol, host is Level ? null : host, host as Level, StructuralType.NonStructural);
        instance.Set("OnHostFace", true);
        Orient(instance, referenceDirection);
        return instance;
    }

    public FamilyInstance NewFamilyInstance(Reference reference, Line position, FamilySymbol symbol)
    {
        Element host = Owner.GetElement(reference.ElementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not resolve.");
        FamilyInstance instance = FamilyInstance.Place(Owner, symbol, StructuralType.NonStructural, host is Level ? null : host, host as Level);
        instance.Set("OnHostFace", true);
        instance.SetLocationCurve(position);
        return instance;
    }

    private FamilyInstance PlaceAtPoint(XYZ location, FamilySymbol symbol, Element? host, Level? level, StructuralType structuralType)
    {
        FamilyInstance instance = FamilyInstance.Place(Owner, symbol, structuralType, host, level);
        instance.Set(LocationPoint.PointKey, location);
        instance.Set(LocationPoint.RotationKey, 0.0);
        if (host is Wall wall && wall.Get<Curve>(LocationCurve.CurveKey) is { } wallCurve)
        {
            IntersectionResult onWall = wallCurve.Project(location);
            XYZ along = wallCurve.ComputeDerivatives(onWall.Parameter, false).BasisX.Normalize();
            instance.Set("HandOrientation", along.Negate());
            instance.Set("FacingOrientation", wall.Orientation);
            instance.Set(LocationPoint.RotationKey, Math.Atan2(-along.Y, -along.X));
            double baseZ = (Owner.GetElement(wall.LevelId) as Level)?.Elevation ?? 0;
            if (instance.FindSlot(ParameterSlot.KeyOf(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)) is { } sill && location.Z - baseZ > 1e-9)
                instance.WriteSlot(sill with { Value = location.Z - baseZ });
        }
        else if (level is not null)
        {
            instance.SetParameterValue(BuiltInParameter.INSTANCE_ELEVATION_PARAM, StorageType.Double, location.Z - level.Elevation);
        }
        return instance;
    }

    private static void Orient(FamilyInstance instance, XYZ referenceDirection)
    {
        XYZ hand = new XYZ(referenceDirection.X, referenceDirection.Y, 0);
        if (hand.IsZeroLength()) return;
        hand = hand.Normalize();
        instance.Set("HandOrientation", hand);
        instance.Set("FacingOrientation", XYZ.BasisZ.CrossProduct(hand));
        instance.Set(LocationPoint.RotationKey, Math.Atan2(hand.Y, hand.X));
    }

    public CurveArray NewCurveArray() => new();
}

public partial class Document
{
    public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
    {
        Plane plane = sketchPlane.GetPlane();
        foreach (XYZ p in geometryCurve.Tessellate())
            if (Math.Abs((p - plane.Origin).DotProduct(plane.Normal)) > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not lie in the sketch plane.");
        return ModelCurve.Make(Owner, geometryCurve, sketchPlane);
    }

    public ModelCurveArray NewModelCurveArray(CurveArray geometryCurveArray, SketchPlane sketchPlane)
    {
        var array = new ModelCurveArray();
        foreach (Curve curve in geometryCurveArray) array.Append(NewModelCurve(curve, sketchPlane));
        return array;
    }
}

public partial class Document
{
    /// <summary>A rectangular opening in a wall between two corners.</summary>
    public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
    {
        if (wall.Get<Curve>(LocationCurve.CurveKey) is not Line)
            throw new Autodesk.Revit.Exceptions.ArgumentException("Only straight walls take a rectangular opening.");
        if (Math.Abs(pntStart.Z - pntEnd.Z) < 1e-9)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The opening has no height.");
        return Opening.InWall(Owner, wall, pntStart, pntEnd);
    }

    /// <summary>An opening cut by a profile through a floor, roof or ceiling.</summary>
    public Opening NewOpening(Element hostElement, CurveArray profile, bool bPerpendicularFace)
    {
        if (hostElement is not (Floor or Ceiling or RoofBase or Toposolid))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The host must be a floor, roof or ceiling.");
        if (profile.Size < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed.");
        return Opening.InHost(Owner, hostElement, profile);
    }

    /// <summary>A footprint roof; each footprint curve becomes a model curve of the roof's sketch (the mapping).</summary>
    public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        => FootPrintRoof.Make(Owner, footPrint, level, roofType, out footPrintToModelCurvesMapping);
}

public partial class Document
{
    /// <summary>A room on a level at a plan point (the room's boundary follows from the walls around it).</summary>
    public Autodesk.Revit.DB.Architecture.Room NewRoom(Level level, UV point)
        => Autodesk.Revit.DB.Architecture.Room.Make(Owner, level, point);

    public Autodesk.Revit.DB.Architecture.RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
    {
        if (Owner.GetElement(roomId.HostElementId) is not Autodesk.Revit.DB.Architecture.Room room)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a room.");
        if (Owner.GetElement(viewId) is not ViewPlan) throw new Autodesk.Revit.Exceptions.ArgumentException("Rooms are tagged in plan views.");
        return Autodesk.Revit.DB.Architecture.RoomTag.Make(Owner, room, point, viewId);
    }

    public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view)
    {
        var lines = new ModelCurveArray();
        foreach (Curve curve in curves)
        {
            ModelCurve line = ModelCurve.Make(Owner, curve, sketchPlane);
            line.Set("Category", (long)BuiltInCategory.OST_RoomSeparationLines);
            line.Set("OwnerViewId", view.Id);
            lines.Append(line);
        }
        return lines;
    }
}

public partial class Document
{
    public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => NewFitting(RoutingPreferenceRuleGroupType.Elbows, connector1, connector2);
    public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) => NewFitting(RoutingPreferenceRuleGroupType.Transitions, connector1, connector2);
    public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve) => NewFitting(RoutingPreferenceRuleGroupType.Junctions, connector, curve.ConnectorManager.Lookup(0));

    /// <summary>A fitting from the run type's routing preferences; with no fitting family for the group, Revit fails (as here).</summary>
    private FamilyInstance NewFitting(RoutingPreferenceRuleGroupType group, Connector connector1, Connector connector2)
    {
        if (connector1.Owner.Document.GetElement(connector1.Owner.GetTypeId()) is not MEPCurveType type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The connector is not on a MEP curve.");
        ElementId[] rules = type.Get<ElementId[]>("Rules:" + group) ?? Array.Empty<ElementId>();
        if (rules.FirstOrDefault(id => Owner.GetElement(id) is FamilySymbol) is not { } symbolId)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException($"Failed to insert the fitting: no {group} fitting is set in the routing preferences.");
        var symbol = (FamilySymbol)Owner.GetElement(symbolId)!;
        if (!symbol.IsActive) symbol.Activate();
        // The fitting only gets the first connector's origin and the system id; it is not joined
        // to, sized for or turned towards either connector, unlike Revit, which connects a new
        // fitting to the connectors it was given.
        FamilyInstance fitting = FamilyInstance.Place(Owner, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural, null, null);
        fitting.Set(LocationPoint.PointKey, connector1.Origin);
        fitting.Set("SystemId", (connector1.Owner as MEPCurve)?.MEPSystem?.Id ?? ElementId.InvalidElementId);
        return fitting;
    }
}

public partial class Document
{
    /// <summary>A dimension made without a type takes the project's first linear dimension type, as Revit's default.</summary>
    public Dimension NewDimension(View view, Line line, ReferenceArray references) =>
        NewDimension(view, line, references, Owner.AllElements.OfType<DimensionType>()
            .Where(type => type.StyleType == DimensionStyleType.Linear).OrderBy(type => type.Id.Value).First());

    public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
    {
        Dimension dimension = Dimension.Make(Owner, view, line, references);
        dimension.Set("TypeId", dimensionType.Id);
        return dimension;
    }

    public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView) => ReferencePlane.Make(Owner, bubbleEnd, freeEnd, cutVec, pView);
}
