// Stand-in for Revit's API (Autodesk.Revit.Creation): the creation methods of a family document.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation;

public partial class FamilyItemFactory
{
    private readonly Autodesk.Revit.DB.Document _document;

    internal FamilyItemFactory(Autodesk.Revit.DB.Document document) => _document = document;

    /// <summary>Model text on the sketch plane, holding its text, type, position, alignment and depth.</summary>
    public ModelText NewModelText(string text, ModelTextType modelTextType, SketchPlane sketchPlane, XYZ position, HorizontalAlign horizontalAlign, double depth)
    {
        if (!_document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Model text is created in a family document.");
        ArgumentNullException.ThrowIfNull(sketchPlane);
        ArgumentNullException.ThrowIfNull(position);
        var modelText = _document.AddElement((ModelText)Activator.CreateInstance(typeof(ModelText), nonPublic: true)!, BuiltInCategory.OST_GenericModel);
        modelText.Text = text;
        modelText.Depth = depth;
        modelText.HorizontalAlignment = horizontalAlign;
        if (modelTextType is not null) modelText.Data["TypeId"] = modelTextType.Id;
        modelText.Data["SketchPlaneId"] = sketchPlane.Id;
        modelText.Data["Position"] = position;
        return modelText;
    }
}
