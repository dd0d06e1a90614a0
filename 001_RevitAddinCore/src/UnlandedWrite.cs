using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// A reconciling write that did not land.
/// A kind names the element and the fields that write aimed at to
/// <see cref="ReverseReconcileRequests.WriteDidNotLand"/>, which hands them to the
/// pass's record keeper and, where <see cref="Reconcile"/> is set, asks for a
/// reverse reconcile once any native writing group closes.
/// </summary>
public sealed record UnlandedWrite(
    /// <summary>The element the write was aimed at.</summary>
    long ElementId,
    /// <summary>The property fields it aimed at.</summary>
    IReadOnlySet<string> Fields,
    /// <summary>Also request a reverse reconcile once any native writing group closes.</summary>
    bool Reconcile)
{
    /// <summary>The kind's held location-curve fields, unlanded, with a reconcile requested.</summary>
    public static UnlandedWrite KeptCurve(string kind, long elementId) =>
        new(elementId, HeldReadFields.Of(kind, HeldFields.LocationCurve), Reconcile: true);
}
