// Stand-in for Revit's API (Autodesk.Revit.DB): a 3D view (isometric or perspective) with its section box and clipping.
namespace Autodesk.Revit.DB;

public partial class View3D : View
{
    protected View3D() { }

    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => Create(document, viewFamilyTypeId, false);
    public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId) => Create(document, viewFamilyTypeId, true);

    private static View3D Create(Document document, ElementId viewFamilyTypeId, bool perspective)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional })
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a 3D type.");
        var view = Make<View3D>(document, viewFamilyTypeId, ViewType.ThreeD, "{3D}");
        view.Data["IsPerspective"] = perspective;
        // Near and far clipping: off, at no offset, until set.
        view.DeclareParameter(BuiltInParameter.VIEWER_NEAR_CLIP_ACTIVE, StorageType.Integer, 0);
        view.DeclareParameter(BuiltInParameter.VIEWER_BOUND_OFFSET_NEAR, StorageType.Double, 0.0);
        view.DeclareParameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR, StorageType.Integer, 0);
        view.DeclareParameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, StorageType.Double, 0.0);
        view.SetOrientationData(new ViewOrientation3D(new XYZ(-100, -100, 100), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize()));
        return view;
    }

    public bool IsPerspective => Get<bool>("IsPerspective");
    public bool IsSectionBoxActive
    {
        get => Get<bool>("SectionBoxActive");
        set => Set("SectionBoxActive", value);
    }

    public BoundingBoxXYZ GetSectionBox() => Get<BoxValue>("SectionBox")?.ToBox() ?? new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100) };

    public void SetSectionBox(BoundingBoxXYZ boundingBox)
    {
        if (boundingBox.Max.X <= boundingBox.Min.X || boundingBox.Max.Y <= boundingBox.Min.Y || boundingBox.Max.Z <= boundingBox.Min.Z)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The section box is empty.");
        Set("SectionBox", BoxValue.Of(boundingBox));
        Set("SectionBoxActive", true);
    }

    public ViewOrientation3D GetOrientation()
        => new(Get<XYZ>("Eye") ?? XYZ.Zero, Get<XYZ>("UpDirection") ?? XYZ.BasisZ, Get<XYZ>("Forward") ?? -XYZ.BasisZ);

    public void SetOrientation(ViewOrientation3D newViewOrientation3D)
    {
        if (Math.Abs(newViewOrientation3D.UpDirection.DotProduct(newViewOrientation3D.ForwardDirection)) > 1e-6)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The up and forward directions must be perpendicular.");
        SetOrientationData(newViewOrientation3D);
    }

    private void SetOrientationData(ViewOrientation3D o)
    {
        Set("Eye", o.EyePosition);
        Set("UpDirection", o.UpDirection.Normalize());
        Set("Forward", o.ForwardDirection.Normalize());
        Set("ViewDirection", -o.ForwardDirection.Normalize());
        Set("RightDirection", o.ForwardDirection.CrossProduct(o.UpDirection).Normalize());
        Set("Origin", o.EyePosition);
    }
}

public partial class ViewOrientation3D
{
    public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
    {
        EyePosition = eyePosition;
        UpDirection = upDirection;
        ForwardDirection = forwardDirection;
    }

    public XYZ EyePosition { get; set; }
    public XYZ UpDirection { get; set; }
    public XYZ ForwardDirection { get; set; }
}
