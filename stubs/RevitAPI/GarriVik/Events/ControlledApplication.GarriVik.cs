// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices): the document events GarriVik listens to. Saving
// events are the session Application's own; the worksharing, print and export events are raised by the host
// through the Raise methods.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public partial class ControlledApplication
{
    public event EventHandler<DocumentSavingEventArgs>? DocumentSaving
    {
        add => _application.DocumentSaving += value;
        remove => _application.DocumentSaving -= value;
    }

    public event EventHandler<DocumentSavingAsEventArgs>? DocumentSavingAs
    {
        add => _application.DocumentSavingAs += value;
        remove => _application.DocumentSavingAs -= value;
    }

    /// <summary>
    /// These six events fire only when the host calls the matching Raise method below, whereas
    /// Revit raises them itself during reload, synchronize, print and export.
    /// </summary>
    public event EventHandler<DocumentReloadedLatestEventArgs>? DocumentReloadedLatest;
    public event EventHandler<DocumentSynchronizedWithCentralEventArgs>? DocumentSynchronizedWithCentral;
    public event EventHandler<DocumentPrintingEventArgs>? DocumentPrinting;
    public event EventHandler<DocumentPrintedEventArgs>? DocumentPrinted;
    public event EventHandler<FileExportingEventArgs>? FileExporting;
    public event EventHandler<FileExportedEventArgs>? FileExported;

    internal void RaiseDocumentReloadedLatest(DocumentReloadedLatestEventArgs e) => DocumentReloadedLatest?.Invoke(_application, e);
    internal void RaiseDocumentSynchronizedWithCentral(DocumentSynchronizedWithCentralEventArgs e) => DocumentSynchronizedWithCentral?.Invoke(_application, e);
    internal void RaiseDocumentPrinting(DocumentPrintingEventArgs e) => DocumentPrinting?.Invoke(_application, e);
    internal void RaiseDocumentPrinted(DocumentPrintedEventArgs e) => DocumentPrinted?.Invoke(_application, e);
    internal void RaiseFileExporting(FileExportingEventArgs e) => FileExporting?.Invoke(_application, e);
    internal void RaiseFileExported(FileExportedEventArgs e) => FileExported?.Invoke(_application, e);
}
