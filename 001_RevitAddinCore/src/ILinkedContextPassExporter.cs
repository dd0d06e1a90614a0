namespace RevitAddin.Core;

/// <summary>The exporter one linked-context pass owns, disposed when the pass ends.</summary>
public interface ILinkedContextPassExporter : ILinkedDocumentExporter, IDisposable
{
}
