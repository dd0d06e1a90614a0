using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RevitAddin.Core;

// An element's identity as the IFC exchange uses it: the element, its category, and where its
// GlobalId was read from. A null source means the read no longer succeeds; an unknown source
// throws, so the error says where it happened.
public readonly record struct IfcGuidHolder(long ElementId, string? Category, IfcGlobalIdSource? Source)
{
    public override string ToString()
        => $"{Category ?? "uncategorized"} {ElementId} (from {SourceLabel})";

    /// <summary>
    /// An undefined enum value reaches the throw arm, so ToString itself can throw.
    /// </summary>
    private string SourceLabel => Source switch
    {
        IfcGlobalIdSource.IfcGuidParameter => "its IFC_GUID parameter",
        IfcGlobalIdSource.IdentityCarrier  => "its FennoRaElementIdentity carrier",
        IfcGlobalIdSource.ExportId         => "Revit's export id",
        null                               => "a read that no longer succeeds",
        _                                  => throw new ArgumentOutOfRangeException(nameof(Source), Source, "Unknown IFC GlobalId source."),
    };
}

// Memory of which duplicated GUIDs have already been warned about: one warning per document
// per GUID, for the lifetime of the instance.
public sealed class DuplicateIfcGuidWarnings
{
    private readonly object _gate = new();
    private readonly HashSet<(string Document, string Guid)> _warned = new();

    // True exactly once per (document, guid) — for this instance, for its whole lifetime.
    public bool FirstSighting(string documentKey, string guid)
    {
        ArgumentNullException.ThrowIfNull(documentKey);
        ArgumentNullException.ThrowIfNull(guid);

        // HashSet is not safe for concurrent writers, so every Add goes through this lock.
        lock (_gate)
        {
            // Add returns false for a pair already held, so only the first caller gets true. GUIDs
            // compare by ordinal string equality, so case-different spellings count as distinct.
            return _warned.Add((documentKey, guid));
        }
    }
}

// Base of the axis curvature kinds; only records in this assembly can derive from it.
public abstract record AxisCurvature
{
    private protected AxisCurvature()
    {
    }
}
