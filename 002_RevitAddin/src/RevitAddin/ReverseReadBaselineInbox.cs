using System.Collections.Concurrent;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// What reaches the reverse read baseline from outside the Revit thread: requests for an
/// owned-field reconcile sweep and add claims the server turned out not to hold. Both are taken
/// in on the Revit thread by <see cref="Apply"/>, at the points a pass can absorb them.
/// </summary>
public sealed class ReverseReadBaselineInbox
{
    private readonly ReverseReadBaseline _baseline;
    private readonly BindingLedger _ledger;
    private readonly LevelIdentityLedger? _levels;
    private readonly ConcurrentQueue<ReverseAddClaim> _claimsNotHeld = new();
    private long _requested;
    private long _armed;

    public ReverseReadBaselineInbox(ReverseReadBaseline baseline, BindingLedger ledger, LevelIdentityLedger? levels = null)
    {
        _baseline = baseline ?? throw new ArgumentNullException(nameof(baseline));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _levels = levels;
    }

    /// <summary>How many sweeps were requested so far; a lap is owed while this passes what it covered.</summary>
    public long Requested => Interlocked.Read(ref _requested);

    /// <summary>The requests armed on the baseline by the last <see cref="Apply"/> that had a document.</summary>
    public long Armed => Interlocked.Read(ref _armed);

    /// <summary>Asks for a reconcile sweep; any thread.</summary>
    public void RequestSweep() => Interlocked.Increment(ref _requested);

    /// <summary>Adds whose claims are rolled back at the next <see cref="Apply"/>; any thread.</summary>
    public void AddClaimsNotHeld(IEnumerable<ReverseAddClaim> claims)
    {
        ArgumentNullException.ThrowIfNull(claims);
        foreach (ReverseAddClaim claim in claims) _claimsNotHeld.Enqueue(claim);
    }

    /// <summary>
    /// On the Revit thread: rolls back the claims not held (the person's elements stay, unowned)
    /// and arms the document's sweep for the requests not armed yet. Without a document the
    /// requests wait for a pass that has one.
    /// </summary>
    public void Apply(string? documentKey)
    {
        while (_claimsNotHeld.TryDequeue(out ReverseAddClaim? claim))
        {
            if (claim.IsDrawnLevel) _levels?.ForgetHumanAdded(claim.ElementId, claim.Name);
            else _ledger.ForgetSourceName(claim.ElementId, claim.Name);
        }
        if (string.IsNullOrEmpty(documentKey)) return;
        long requested = Requested;
        if (requested <= Armed) return;
        _baseline.SweepArmed(documentKey);
        Interlocked.Exchange(ref _armed, requested);
    }
}
