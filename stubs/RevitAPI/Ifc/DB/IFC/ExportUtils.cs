// Stand-in for Revit's API (Autodesk.Revit.DB.IFC.ExportUtils): the export id of an element, the GUID
// the IFC exporter stand-in derives from its UniqueId (the same one it writes when no IfcGUID is stored).
using System.Security.Cryptography;
using System.Text;

namespace Autodesk.Revit.DB.IFC;

public partial class ExportUtils
{
    public static Guid GetExportId(Document document, ElementId elementId)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(elementId);
        Element element = document.GetElement(elementId)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {elementId.Value} is not in the document.");
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(element.UniqueId)));
    }
}
