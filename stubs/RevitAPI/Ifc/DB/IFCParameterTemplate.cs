// Stand-in for Revit's API (Autodesk.Revit.DB.IFCParameterTemplate): the IFC exporter's parameter
// switches, one in-session template per document kept as an element.
namespace Autodesk.Revit.DB;

public partial class IFCParameterTemplate : Element
{
    public bool ExportRevitElementParameters { get => Get<bool?>("ExportRevitElementParameters") ?? false; set => Set("ExportRevitElementParameters", value); }
    public bool ExportIFCCommonPropertySets { get => Get<bool?>("ExportIFCCommonPropertySets") ?? true; set => Set("ExportIFCCommonPropertySets", value); }
    public bool ExportRevitMaterialParameters { get => Get<bool?>("ExportRevitMaterialParameters") ?? false; set => Set("ExportRevitMaterialParameters", value); }
    public bool ExportRevitSchedules { get => Get<bool?>("ExportRevitSchedules") ?? false; set => Set("ExportRevitSchedules", value); }
    public bool ExportIFCBaseQuantities { get => Get<bool?>("ExportIFCBaseQuantities") ?? false; set => Set("ExportIFCBaseQuantities", value); }

    /// <summary>The document's in-session template; made on first use (inside a transaction, like any element).</summary>
    public static IFCParameterTemplate GetOrCreateInSessionTemplate(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return document.AllElements.OfType<IFCParameterTemplate>().FirstOrDefault(t => t.Name == "<In-Session>")
            ?? document.AddElement(new IFCParameterTemplate { Name = "<In-Session>" });
    }
}
