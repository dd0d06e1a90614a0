// Stand-in for Revit's API (Autodesk.Revit.DB.Events): after a file was exported.
namespace Autodesk.Revit.DB.Events;

public partial class FileExportedEventArgs : RevitAPIPostDocEventArgs
{
    public FileExportedEventArgs(Document document, string path, ImportExportFileFormat format, RevitAPIEventStatus status) : base(document, status)
    {
        Path = path;
        Format = format;
    }

    public string Path { get; }
    public ImportExportFileFormat Format { get; }
}
