using System;
using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// Decides when a reverse reconcile is asked of the host.
/// <para>
/// <see cref="Request"/> and <see cref="WriteDidNotLand"/> are what the host reports
/// upward: a reverse reconcile was asked for now, or a reconciling write was lost.
/// While a native writing group is active, <see cref="BeginNativeWrite"/> ..
/// <see cref="FinishNativeWrite"/>, a request for
/// <see cref="ReverseReconcileReason.HandledHeldFields"/> or
/// <see cref="ReverseReconcileReason.KeptByAVeto"/>, and a reconciling unlanded write,
/// does not ask at once: it becomes pending, and the group asks once when it finishes.
/// Every other reason asks immediately.
/// </para>
/// <para>
/// When a write does not land, the kind that minted it names its fields to a keeper,
/// which takes them as pending against the element's next change.
/// </para>
/// </summary>
public sealed class ReverseReconcileRequests
{
    private readonly Action _requestImmediately;
    private readonly Action<long, IReadOnlySet<string>>? _keepTheRecord;
    private bool _writing;
    private bool _requestPending;

    public ReverseReconcileRequests(
        Action requestImmediately,
        /// <summary>
        /// The pass's record keeper: given the element and the fields a write
        /// left unlanded.
        /// </summary>
        Action<long, IReadOnlySet<string>>? keepTheRecord = null)
    {
        _requestImmediately = requestImmediately;
        _keepTheRecord = keepTheRecord;
    }

    /// <summary>
    /// Open a native writing group. Deferred requests made inside it are asked once
    /// when <see cref="FinishNativeWrite"/> runs. Groups do not nest.
    /// </summary>
    public void BeginNativeWrite()
    {
        // A second open throws and leaves the active group unchanged.
        if (_writing)
            throw new InvalidOperationException("A native writing group is already active.");
        _writing = true;
    }

    public void Request(ReverseReconcileReason reason)
    {
        // Only these two reasons wait for an open group; every other reason asks at once, even
        // mid-group.
        if (reason is ReverseReconcileReason.HandledHeldFields or ReverseReconcileReason.KeptByAVeto)
            RequestOnceTheGroupCloses();
        else
            _requestImmediately();
    }

    /// <summary>
    /// A reconciling write aimed at <c>UnlandedWrite.ElementId</c> did not land.
    /// Every field it aimed at is handed to the keeper; where the write asks to
    /// reconcile, a request is made once any native writing group closes.
    /// </summary>
    public void WriteDidNotLand(UnlandedWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // A host without the keeper fails loudly here rather than silently
        // losing the fields.
        (_keepTheRecord ?? throw new InvalidOperationException(
            "An unlanded write needs the pass's record keeper."))
            .Invoke(write.ElementId, write.Fields);
        // The keeper has already taken the fields by this point, so they are recorded before any
        // reconcile this write triggers can run.
        if (write.Reconcile)
            RequestOnceTheGroupCloses();
    }

    public void FinishNativeWrite()
    {
        _writing = false;
        // Read and clear the flag before invoking the callback, so a throwing callback leaves
        // nothing pending, and a request made from inside it goes out at once because the group is
        // already closed.
        var pending = _requestPending;
        _requestPending = false;
        if (pending)
            _requestImmediately();
    }

    private void RequestOnceTheGroupCloses()
    {
        // Any number of deferred requests inside one group collapse into this single flag and
        // produce one request on close.
        if (_writing)
            _requestPending = true;
        else
            _requestImmediately();
    }
}
