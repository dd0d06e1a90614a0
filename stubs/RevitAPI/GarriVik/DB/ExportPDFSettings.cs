// Stand-in for Revit's API (Autodesk.Revit.DB): a named PDF export setup of a document. The host stand-in keeps
// the active setup per document; a new document has none.
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB;

public partial class ExportPDFSettings
{
    private static readonly ConditionalWeakTable<Document, ExportPDFSettings> s_active = new();
    private readonly PDFExportOptions _options;

    public ExportPDFSettings(string name, PDFExportOptions options)
    {
        Name = name;
        _options = options;
    }

    public string Name { get; }

    public PDFExportOptions GetOptions() => _options;

    public static ExportPDFSettings? GetActivePredefinedSettings(Document document) =>
        s_active.TryGetValue(document, out var settings) ? settings : null;

    public static void SetActivePredefinedSettings(Document document, ExportPDFSettings settings) => s_active.AddOrUpdate(document, settings);
}
