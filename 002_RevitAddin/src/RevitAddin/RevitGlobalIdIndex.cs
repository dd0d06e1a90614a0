using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Maps an IFC GlobalId to the id of the Revit element carrying it. The map is built once
/// per document from a scan of every element that is not an element type, and reused until
/// a different document is asked for.
/// </summary>
public sealed class RevitGlobalIdIndex
{
    private readonly ILogger _log;

    private Document? _cachedFor;
    private Dictionary<string, long>? _index;

    public RevitGlobalIdIndex(ILogger log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// The number of GlobalIds in the index, or 0 before it has been built.
    /// </summary>
    public int Count => _index?.Count ?? 0;

    /// <summary>
    /// The id of the element carrying <paramref name="ifcGlobalId"/>, or <c>null</c> when the
    /// id is empty or no indexed element carries it.
    /// </summary>
    public long? TryResolve(Document document, string ifcGlobalId)
    {
        ArgumentNullException.ThrowIfNull(document);

        // An empty id returns null without building the index.
        if (string.IsNullOrEmpty(ifcGlobalId))
        {
            return null;
        }

        return EnsureIndex(document).TryGetValue(ifcGlobalId, out var id) ? id : null;
    }

    private Dictionary<string, long> EnsureIndex(Document document)
    {
        // The cache is keyed on the identity of the Document object, so elements added after the
        // build are not found until a different document is asked for.
        if (_index is not null && ReferenceEquals(_cachedFor, document))
        {
            return _index;
        }

        // The index is built before either field is assigned, so a failing build leaves the
        // earlier cache and its document untouched.
        var index = Build(document);
        _index = index;
        _cachedFor = document;
        _log.Debug("[prebind] built GlobalId→ElementId index ({Count} elements)", index.Count);
        return index;
    }

    /// <summary>
    /// Scans every non-type element of the document and adds each GlobalId once.
    /// </summary>
    private Dictionary<string, long> Build(Document document)
    {
        // GlobalIds are matched case-sensitively, so "0abc" and "0ABC" are separate keys.
        var index = new Dictionary<string, long>(StringComparer.Ordinal);
        // This set is made fresh for every build, so ambiguity found in one document never carries
        // into another.
        var ambiguous = new HashSet<string>(StringComparer.Ordinal);
        using var collector = new FilteredElementCollector(document);
        foreach (var element in collector.WhereElementIsNotElementType())
        {
            var idSource = RevitIfcExporter.TryGlobalIdWithSource(element, _log, true);
            if (idSource is (var ifcGlobalId, var idPropertyName))
            {
                RevitDuplicateIfcGuid.AddUnique(document, index, ambiguous, (ifcGlobalId, idPropertyName), element, "prebind", _log);
            }
        }

        return index;
    }
}
