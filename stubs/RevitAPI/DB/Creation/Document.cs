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
        Element host = Owner.GetElement(reference.ElementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not resolve.");
        FamilyInstance instance = PlaceAtPoint(location, symbol, host is Level ? null : host, host as Level, StructuralType.NonStructural);
        Orient(instance, referenceDirection);
        return instance;
    }

    public FamilyInstance NewFamilyInstance(Reference reference, Line position, FamilySymbol symbol)
    {
        Element host = Owner.GetElement(reference.ElementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not resolve.");
        FamilyInstance instance = FamilyInstance.Place(Owner, symbol, StructuralType.NonStructural, host is Level ? null : host, host as Level);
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
