// Stand-in for Revit's API (Autodesk.Revit.DB): a section or elevation view looking along its box's Z.
namespace Autodesk.Revit.DB;

public partial class ViewSection : View
{
    protected ViewSection() { }

    public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Section or ViewFamily.Detail })
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a section type.");
        // Each section in this stub gets the fixed name "Section 1", while Revit gives each new
        // view a unique name.
        var view = Make<ViewSection>(document, viewFamilyTypeId, ViewType.Section, "Section 1");
        view.Data["CropBox"] = BoxValue.Of(sectionBox);
        view.Data["CropBoxActive"] = true;
        ApplyBox(view, sectionBox);
        return view;
    }

    internal static void ApplyBox(View view, BoundingBoxXYZ box)
    {
        view.Data["RightDirection"] = box.Transform.BasisX;
        view.Data["UpDirection"] = box.Transform.BasisY;
        view.Data["ViewDirection"] = box.Transform.BasisZ;
        view.Data["Origin"] = box.Transform.Origin;
    }
}
