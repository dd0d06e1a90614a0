using System;
using System.Collections.Generic;
using System.Linq;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Judges the per-claim verdict of a reverse-add batch, and rolls back claims
/// that did not land.
///
/// An applied answer with outcomes names the declined claims; an unknown or
/// cancelled answer says nothing about which claims were held, so every claim
/// is treated as not held.
/// </summary>
public static class ReverseAddClaims
{
    /// <summary>The claims that must not be treated as held, and the count
    /// that were not accounted for at all.</summary>
    public sealed record Verdict(IReadOnlyList<ReverseAddClaim> NotHeld, int Unknown);

    public static Verdict Judge(HumanEditConclusion outcome, IReadOnlyList<ReverseAddClaim> claims)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(claims);

        switch (outcome.Conclusion)
        {
            case SendConclusion.Applied:
            {
                if (outcome.Applied is not { } applied)
                {
                    // An Applied answer without a payload proves no claim declined, so every claim
                    // counts as unknown.
                    return new Verdict(Array.Empty<ReverseAddClaim>(), claims.Count);
                }
                // Null outcomes act as none. When an index repeats, its first outcome wins.
                var listed = (applied.Outcomes ?? Array.Empty<HumanEditResult>())
                    .GroupBy(result => result.Index)
                    .ToDictionary(group => group.Key, group => group.First().Outcome);
                // A claim the host reported Declined is provably not held.
                var notHeld = claims.Where(
                    claim => listed.TryGetValue(claim.Index, out var result)
                        && result == HumanEditResultOutcome.Declined).ToList();
                // Claims missing from the outcomes count as unknown only when the
                // host said it omitted some.
                var omitted = applied.ToldOmittedCount is > 0
                    ? claims.Count(claim => !listed.ContainsKey(claim.Index))
                    : 0;
                // Example: claims 0, 1, 2; outcomes {0: Declined, 1: other}; told omitted 1. That
                // gives NotHeld [0] and Unknown 1. With no told omission, claim 2 is not counted.
                return new Verdict(notHeld, omitted);
            }
            // An unknown or cancelled answer leaves every claim without a verdict.
            case SendConclusion.Unknown:
            case SendConclusion.Cancelled:
                // Unknown stays 0 here because every claim is already in NotHeld.
                return new Verdict(claims, 0);
            default:
                // Any other conclusion marks nothing as not held and nothing as unknown.
                return new Verdict(Array.Empty<ReverseAddClaim>(), 0);
        }
    }

    /// <summary>
    /// Rolls one recorded claim back, and reports whether anything changed.
    /// </summary>
    public static bool RollBack(
        ReverseAddClaim claim,
        BindingLedger ledger,
        ForwardApplyCoordinator coordinator,
        LevelIdentityLedger levelIdentities)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(levelIdentities);

        // A drawn level's claim settles against the level ledger, not against the
        // element ledger.
        if (claim.IsDrawnLevel)
        {
            // Drawn levels skip the name-binding check entirely.
            return levelIdentities.ForgetHumanAdded(claim.ElementId, claim.Name);
        }

        // When the name is already bound to this claim's own element, the binding
        // stays and nothing is rolled back.
        System.Nullable<long> currentNameOwner = coordinator.TryGetBoundElementId(claim.Name);
        // An unbound name gives null, which never equals the id, so the rollback proceeds.
        if (currentNameOwner == claim.ElementId)
        {
            return false;
        }

        // Both calls run before their results are combined, so unregistering happens even when the
        // ledger already changed.
        var changed = ledger.ForgetSourceName(claim.ElementId, claim.Name);
        var unregistered = coordinator.UnregisterReverseAdopt(claim.Name, claim.ElementId);
        return changed || unregistered;
    }
}
