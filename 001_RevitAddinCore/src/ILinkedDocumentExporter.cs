using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>Exports one linked model of the host document.</summary>
public interface ILinkedDocumentExporter
{
    Task<LinkExport> ExportAsync(LinkedContextEntry entry, CancellationToken cancellationToken);
}
