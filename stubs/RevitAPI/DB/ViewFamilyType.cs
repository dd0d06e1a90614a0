// Stand-in for Revit's API (Autodesk.Revit.DB): the type of views of one view family.
namespace Autodesk.Revit.DB;

public partial class ViewFamilyType : ElementType
{
    protected ViewFamilyType() { }

    public ViewFamily ViewFamily => Get<ViewFamily?>("ViewFamily") ?? ViewFamily.Invalid;
    public ElementId DefaultTemplateId
    {
        get => Get<ElementId>("DefaultTemplateId") ?? ElementId.InvalidElementId;
        set => Set("DefaultTemplateId", value);
    }

    internal static ViewFamilyType Make(Document document, ViewFamily family, string name)
    {
        var type = Make<ViewFamilyType>(document, family.ToString(), name, BuiltInCategory.INVALID);
        type.Data["ViewFamily"] = family;
        return type;
    }
}
