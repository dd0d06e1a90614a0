// Stand-in for Revit's API (Autodesk.Revit.DB): an elevation marker with up to four elevation views around it.
namespace Autodesk.Revit.DB;

public partial class ElevationMarker : Element
{
    protected ElevationMarker() { }

    public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Elevation })
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not an elevation type.");
        var marker = document.AddElement(new ElevationMarker(), BuiltInCategory.OST_Viewers);
        marker.Data["Name"] = "Elevation Marker";
        marker.Data["TypeId"] = viewFamilyTypeId;
        marker.Data[LocationPoint.PointKey] = origin;
        marker.Data["Scale"] = initialViewScale;
        marker.Data["Views"] = new[] { ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId };
        return marker;
    }

    public int MaximumViewCount => 4;
    public int CurrentViewCount => Views.Count(v => v != ElementId.InvalidElementId && Document.GetElement(v) is View);
    /// <summary>
    /// This is always false in this stub. Revit reports true for a marker that is a reference to
    /// other views.
    /// </summary>
    public bool IsReference => false;
    public bool HasElevations() => CurrentViewCount > 0;
    private ElementId[] Views => Get<ElementId[]>("Views") ?? new ElementId[4];

    public bool IsAvailableIndex(int index) => index is >= 0 and < 4 && Document.GetElement(Views[index]) is not View;

    public ElementId GetViewId(int index)
        => index is >= 0 and < 4 ? (Document.GetElement(Views[index]) is View ? Views[index] : ElementId.InvalidElementId)
            : throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException(nameof(index), "The index is 0 to 3.");

    /// <summary>An elevation looking toward the marker from the given side (0 east-facing... 3), in a plan view.</summary>
    public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
    {
        if (document.GetElement(viewPlanId) is not ViewPlan plan) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a plan view.");
        if (!IsAvailableIndex(index)) throw new Autodesk.Revit.Exceptions.ArgumentException("The index is taken.");
        double angle = index * Math.PI / 2;
        XYZ looking = new(-Math.Cos(angle), -Math.Sin(angle), 0);
        var box = new BoundingBoxXYZ { Min = new XYZ(-50, 0, 0), Max = new XYZ(50, 30, 100) };
        var transform = Transform.Identity;
        transform.Origin = Get<XYZ>(LocationPoint.PointKey)! + looking.Negate() * 5 + new XYZ(0, 0, plan.GenLevel?.Elevation ?? 0);
        transform.BasisX = XYZ.BasisZ.CrossProduct(looking.Negate()).Negate();
        transform.BasisY = XYZ.BasisZ;
        transform.BasisZ = looking.Negate();
        box.Transform = transform;
        var view = View.Make<ViewSection>(document, GetTypeId(), ViewType.Elevation, $"Elevation {index + 1}");
        view.Data["CropBox"] = BoxValue.Of(box);
        view.Data["Scale"] = Get<int?>("Scale") ?? 100;
        view.Data["MarkerId"] = Id;
        ViewSection.ApplyBox(view, box);
        ElementId[] views = Views.ToArray();
        views[index] = view.Id;
        Set("Views", views);
        return view;
    }

    internal override IEnumerable<ElementId> GetDependentIds() => Views.Where(v => v != ElementId.InvalidElementId);
}
