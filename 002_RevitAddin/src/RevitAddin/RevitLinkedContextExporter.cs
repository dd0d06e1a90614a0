using System.IO;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Revit's own IFC export of one linked model.
/// </summary>
internal sealed class RevitLinkedContextExporter : ILinkedContextPassExporter
{
    private readonly Document _host;
    private readonly ILinkedContextExportRunner _apiContext;
    private readonly ILogger _log;
    private readonly string _hostKey;

    // Holds the export folder's deletion back while an export is still inside it.
    private readonly DeferredCleanup _folderLifetime;

    // Created on the first export and kept until this instance disposes.
    private readonly LazyExportFolder _folder = new(ImportTempDirectory.CreateNew, ImportTempDirectory.Delete);

    /// <summary>
    /// The pass's host, the add-in's API context and its logger.
    /// </summary>
    internal RevitLinkedContextExporter(Document host, ILinkedContextExportRunner apiContext, ILogger log)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _apiContext = apiContext ?? throw new ArgumentNullException(nameof(apiContext));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // Read once here, so every export this instance queues runs under the same host key; a
        // host without a key fails construction.
        _hostKey = HostKeyOf(host, log);
        _folderLifetime = new DeferredCleanup(DeleteFolder);
    }

    /// <summary>The host's key, or a throw when it has none.</summary>
    internal static string HostKeyOf(Document host, ILogger log)
        => RevitDocumentKeys.KeyFor(host, log)
            ?? throw new ArgumentNullException(nameof(host));

    // The export itself runs on the host's API context.
    public Task<LinkExport> ExportAsync(LinkedContextEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return _apiContext.RunAsync(_hostKey, () => Export(entry), cancellationToken);
    }

    /// <summary>
    /// One linked model: is it there, write its IFC into the export folder and
    /// hand back those bytes. The link stays with the host, untouched.
    /// </summary>
    internal LinkExport Export(LinkedContextEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Entry is refused once the pass has ended; the export then reports NotRun and writes
        // nothing.
        if (!_folderLifetime.TryEnter())
        {
            _log.Warning(
                "[linked-context] the pass ended before linked model {LinkDocumentId} was exported",
                entry.LinkDocumentId);
            return LinkExport.NotRun;
        }

        try
        {
            return ExportInto(entry);
        }
        finally
        {
            // In finally so a thrown export still releases its hold and a waiting folder deletion
            // can run.
            _folderLifetime.Exit();
        }
    }

    /// <summary>
    /// Deletion waits for any export still inside the folder.
    /// </summary>
    public void Dispose() => _folderLifetime.Dispose();

    private LinkExport ExportInto(LinkedContextEntry entry)
    {
        try
        {
            // The export runs later on the API context, so the host may have closed since it was
            // queued.
            if (!_host.IsValidObject)
            {
                _log.Warning(
                    "[linked-context] the host document closed before linked model {LinkDocumentId} was exported",
                    entry.LinkDocumentId);
                return LinkExport.NotRun;
            }

            // Null both when the element is gone and when the id now names something that is not a
            // link instance.
            RevitLinkInstance instance = _host.GetElement(entry.InstanceId) as RevitLinkInstance;
            if (instance is null)
            {
                _log.Warning(
                    "[linked-context] the instance of linked model {LinkDocumentId} was removed; nothing exported",
                    entry.LinkDocumentId);
                return LinkExport.NotRun;
            }

            Document link = instance.GetLinkDocument();
            if (link is null)
            {
                _log.Warning(
                    "[linked-context] linked model {LinkDocumentId} is no longer loaded; nothing exported",
                    entry.LinkDocumentId);
                return LinkExport.NotRun;
            }

            // A fresh GUID per export, 32 hex digits without hyphens, so exports sharing the
            // folder never overwrite each other's file.
            string name = Guid.NewGuid().ToString("N");
            string path = Path.Combine(_folder.Path, name + ".ifc");
            WriteIfc(link, instance.Id, name);
            // An export that leaves no file, or an empty one, counts as NoFile rather than Failed.
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                _log.Warning(
                    "[linked-context] Revit wrote no IFC for linked model {LinkDocumentId}",
                    entry.LinkDocumentId);
                return LinkExport.NoFile;
            }

            // Projection comes before compression so whatever it does to the .ifc is in the .gz.
            ProjectDatumLevels(link, path, entry.LinkDocumentId);
            return LinkExport.Written(GzippedIfc.Create(path, path + ".gz"));
        }
        catch (Exception ex)
        {
            // Every failure here is per model.
            _log.Warning(
                "[linked-context] linked model {LinkDocumentId} export failed: {FailureType}",
                entry.LinkDocumentId, ex.GetType().Name);
            return LinkExport.Failed;
        }
    }

    // Best effort: a failed projection still sends the file.
    private void ProjectDatumLevels(Document link, string ifcPath, string linkDocumentId)
    {
        try
        {
            RevitIfcDatumLevelProjection.ForLinkedDocument(link).ProjectByFileIdentity(ifcPath);
        }
        catch (Exception ex)
        {
            _log.Warning(
                "[linked-context] linked model {LinkDocumentId} is sent without its non-story levels; their projection failed: {FailureType}",
                linkDocumentId, ex.GetType().Name);
        }
    }

    private void DeleteFolder()
    {
        // Only I/O and access failures are swallowed; any other exception still leaves the
        // cleanup.
        try
        {
            _folder.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A leaked folder, not a failed export.
            _log.Warning(
                "[linked-context] the linked model export folder was not deleted: {FailureType}",
                ex.GetType().Name);
        }
    }

    private void WriteIfc(Document link, ElementId instance, string name)
    {
        IFCExportOptions options = Options(link, instance);
        // Scopes dispose in reverse, so the template scope ends before the link scope. A null
        // using resource is allowed and disposes nothing.
        using (new IFCLinkDocumentExportScope(link))
        using (RevitIfcExporter.ExporterReadsTheParameterTemplate ? ParameterTemplate(link) : null)
        {
            link.Export(_folder.Path, name, options);
        }
    }

    // Kept in a method of its own, never inlined, so the template scope is
    // only touched when the exporter reads the template.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static IDisposable ParameterTemplate(Document link) => RevitIfcParameterTemplateScope.Apply(link);

    private static IFCExportOptions Options(Document link, ElementId instance)
    {
        IFCExportOptions options = new()
        {
            FileVersion = IFCVersion.IFC2x3CV2,
            ExportBaseQuantities = false
        };
        // The property-set options the export writes with.
        foreach (var (key, value) in IfcExportPropertySets.ExportOptions)
        {
            options.AddOption(key, value);
        }
        ElementId phase = RevitIfcExporter.ExportPhaseId(link);
        if (phase != ElementId.InvalidElementId)
        {
            // Invariant culture keeps the id's digits free of culture-specific formatting.
            options.AddOption("ActivePhaseId", phase.Value.ToString(CultureInfo.InvariantCulture));
        }
        // These come after the property-set and phase options and are keyed by the host's link
        // instance id.
        foreach (var (key, value) in LinkedContextExportOptions.For(instance.Value))
        {
            options.AddOption(key, value);
        }
        return options;
    }
}
