// Stand-in for Revit's API (Autodesk.Revit.DB.IFC.IFCLinkDocumentExportScope): lets a linked document be
// exported while the scope is open. A linked document takes no transaction of its own, yet the export
// writes into it (its in-session parameter template, its stored GlobalIds): the scope opens the
// document for those writes and undoes them at disposal, so the link is left as it was.
namespace Autodesk.Revit.DB.IFC;

public partial class IFCLinkDocumentExportScope : IDisposable
{
    private readonly Document _document;
    private readonly Transaction? _export;
    private bool _disposed;

    public IFCLinkDocumentExportScope(Document document)
    {
        _document = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(document));
        if (!_document.IsModifiable)
        {
            _export = new Transaction(_document, "IFC link export");
            _export.Start();
        }
        _document.LinkExportScopes++;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _document.LinkExportScopes--;
        _export?.Dispose();
    }
}
