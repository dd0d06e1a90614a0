namespace RevitAddin.Core;

/// <summary>The host document's side of linked-context passes: its identity, state and links.</summary>
public interface ILinkedContextHost<THost>
    where THost : class
{
    /// <summary>Whether two host handles are the same document.</summary>
    bool IsSameDocument(THost document, THost host);

    /// <summary>Whether the host document is still open.</summary>
    bool IsOpen(THost host);

    /// <summary>Whether the host document refuses to sync (bound elsewhere, connected to central, ...).</summary>
    bool RefusesSync(THost host);

    /// <summary>The key the export queue files the host's exports under.</summary>
    string KeyOf(THost host);

    /// <summary>The link instances the host holds.</summary>
    IReadOnlyList<LinkInstanceFacts> ReadLinks(THost host);

    /// <summary>The element ids of the host's link instances and types.</summary>
    IEnumerable<long> LinkElementIds(THost host);

    /// <summary>A new exporter for one pass over the host.</summary>
    ILinkedContextPassExporter NewExporter(THost host);
}
