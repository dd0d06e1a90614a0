// Stand-in for Revit's API (Autodesk.Revit.DB): a plan view of a level, with its view range.
namespace Autodesk.Revit.DB;

public partial class ViewPlan : View
{
    protected ViewPlan() { }

    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        // Also accepts AreaPlan types, which Revit's ViewPlan.Create rejects in favour of
        // CreateAreaPlan.
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType type
            || type.ViewFamily is not (ViewFamily.FloorPlan or ViewFamily.CeilingPlan or ViewFamily.StructuralPlan or ViewFamily.AreaPlan))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a plan type.");
        if (document.GetElement(levelId) is not Level level) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
        ViewType viewType = type.ViewFamily switch
        {
            ViewFamily.CeilingPlan => ViewType.CeilingPlan,
            ViewFamily.StructuralPlan => ViewType.EngineeringPlan,
            ViewFamily.AreaPlan => ViewType.AreaPlan,
            _ => ViewType.FloorPlan,
        };
        var plan = Make<ViewPlan>(document, viewFamilyTypeId, viewType, level.Name);
        plan.Data["GenLevel"] = levelId;
        plan.Data["ViewDirection"] = viewType == ViewType.CeilingPlan ? -XYZ.BasisZ : XYZ.BasisZ;
        plan.Data["Origin"] = new XYZ(0, 0, level.Elevation);
        plan.Data["ViewRange"] = new PlanViewRange(levelId, level.Elevation);
        return plan;
    }

    public PlanViewRange GetViewRange() => (Get<PlanViewRange>("ViewRange") ?? new PlanViewRange(Get<ElementId>("GenLevel") ?? ElementId.InvalidElementId, 0)).Copy();

    public void SetViewRange(PlanViewRange newViewRange) => Set("ViewRange", newViewRange.Copy());

    internal override bool DependsOn(ElementId id) => id == Get<ElementId>("GenLevel");
}
