namespace RevitAddin.Core;

/// <summary>
/// One element's reconcile outcome across a DSL grammar change — a plain
/// data record. <see cref="Disposition"/> and <see cref="Reason"/> together
/// name the outcome; <see cref="ReboundKind"/> is set only for rebound elements.
/// </summary>
public sealed record ReconcileCoverageEntry(
    ReconcileDisposition Disposition,
    string Reason,
    ReconcileReboundKind? ReboundKind = null);
