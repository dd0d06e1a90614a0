using System;
using System.Runtime.CompilerServices;

namespace RevitAddin.Core;

/// <summary>
/// Keys an open document by its path, or, when it has none, by an id minted once per
/// document instance, so two unsaved models are told apart.
/// </summary>
/// <remarks>
/// The document instance is held weakly so the table cannot keep a long session's worth
/// of closed documents reachable.
/// </remarks>
public sealed class DocumentInstanceIds
{
    private readonly ConditionalWeakTable<object, string> _ids = new();

    public string KeyFor(object document, string pathName)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A document with a path is keyed by that path. A minted id therefore stops being used
        // once the document is first saved.
        if (!string.IsNullOrEmpty(pathName)) return pathName;
        // GetValue mints at most once per instance, so later calls return the same id. The entry
        // goes when the document is collected.
        return _ids.GetValue(document, _ => "doc:" + Guid.NewGuid().ToString("N"));
    }
}
