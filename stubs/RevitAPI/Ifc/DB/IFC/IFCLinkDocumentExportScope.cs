// Stand-in for Revit's API (Autodesk.Revit.DB.IFC.IFCLinkDocumentExportScope): lets a linked document be
// exported while the scope is open; the document knows it is inside such a scope until disposal.
namespace Autodesk.Revit.DB.IFC;

public partial class IFCLinkDocumentExportScope : IDisposable
{
    private readonly Document _document;
    private bool _disposed;

    public IFCLinkDocumentExportScope(Document document)
    {
        _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        _document.LinkExportScopes++;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _document.LinkExportScopes--;
    }
}
