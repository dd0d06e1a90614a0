using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace RevitAddin.Tests.Ifc;

/// <summary>Stand-in documents for the IFC and drawing tests: a level, walls and sheets made as forward apply makes them.</summary>
internal static class IfcDocuments
{
    internal static Document Project() => new Application().NewProjectDocument(UnitSystem.Metric);

    internal static T InTransaction<T>(Document document, Func<T> write)
    {
        using var transaction = new Transaction(document, "ifc test");
        transaction.Start();
        T result = write();
        transaction.Commit();
        return result;
    }

    internal static Level FirstLevel(Document document)
        => new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().First();

    /// <summary>A straight wall of the given length in feet along X at the first level.</summary>
    internal static Wall Wall(Document document, double y, double length) => InTransaction(document,
        () => Autodesk.Revit.DB.Wall.Create(document, Line.CreateBound(new XYZ(0, y, 0), new XYZ(length, y, 0)), FirstLevel(document).Id, false));

    internal static ViewSheet Sheet(Document document, string number, string name) => InTransaction(document, () =>
    {
        var sheet = ViewSheet.Create(document, ElementId.InvalidElementId);
        sheet.SheetNumber = number;
        sheet.Name = name;
        return sheet;
    });

    /// <summary>A titleblock family with one type, loaded as a project template carries it, never placed (not active).</summary>
    internal static FamilySymbol TitleBlockType(Document document) => InTransaction(document, () =>
    {
        var family = Family.Make(document, "A1 metric", BuiltInCategory.OST_TitleBlocks, FamilyPlacementType.ViewBased);
        return FamilySymbol.Make(document, family, "A1", 2.76, 0, 1.95);
    });
}
