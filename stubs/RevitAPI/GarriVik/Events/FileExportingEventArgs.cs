// Stand-in for Revit's API (Autodesk.Revit.DB.Events): before a file is exported.
namespace Autodesk.Revit.DB.Events;

public partial class FileExportingEventArgs : RevitAPIPreDocEventArgs
{
    public FileExportingEventArgs(Document document, string path, ImportExportFileFormat format) : base(document, cancellable: true)
    {
        Path = path;
        Format = format;
    }

    public string Path { get; }
    public ImportExportFileFormat Format { get; }
}
