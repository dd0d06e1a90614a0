// Stand-in for Revit's API (Autodesk.Revit.DB): a sheet with its title block and viewports.
namespace Autodesk.Revit.DB;

public partial class ViewSheet : View
{
    protected ViewSheet() { }

    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        if (titleBlockTypeId != ElementId.InvalidElementId && document.GetElement(titleBlockTypeId) is not FamilySymbol)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a title block type.");
        int number = document.AllElements.OfType<ViewSheet>().Count() + 1;
        var sheet = Make<ViewSheet>(document, ElementId.InvalidElementId, ViewType.DrawingSheet, "Unnamed");
        sheet.Data["Category"] = (long)BuiltInCategory.OST_Sheets;
        sheet.Data["SheetNumber"] = $"A{number:000}";
        if (titleBlockTypeId != ElementId.InvalidElementId)
        {
            // Revit places a loaded title block type on a new sheet whether or not it was activated.
            var titleBlockType = (FamilySymbol)document.GetElement(titleBlockTypeId)!;
            if (!titleBlockType.IsActive) titleBlockType.Activate();
            FamilyInstance titleBlock = FamilyInstance.Place(document, titleBlockType,
                Autodesk.Revit.DB.Structure.StructuralType.NonStructural, null, null);
            titleBlock.Set("OwnerViewId", sheet.Id);
            titleBlock.Set(LocationPoint.PointKey, XYZ.Zero);
        }
        return sheet;
    }

    public string SheetNumber
    {
        get => Get<string>("SheetNumber") ?? string.Empty;
        set
        {
            if (Document.AllElements.OfType<ViewSheet>().Any(s => !ReferenceEquals(s, this) && s.SheetNumber == value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The sheet number '{value}' is already in use.");
            Set("SheetNumber", value);
        }
    }

    public ICollection<ElementId> GetAllViewports() => Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();
    public ISet<ElementId> GetAllPlacedViews() => Document.AllElements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId).ToHashSet();
}
