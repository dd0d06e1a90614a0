using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Resolve is true only with an empty list. A non-empty list means the failure was refused for
/// ownership.
/// </summary>
public readonly record struct JoinFailureDecision(
    bool Resolve, IReadOnlyList<long> UnownedElementIds);

/// <summary>
/// Decides what to do with Revit's join-failure warnings, and contains the one thing
/// FennoRa must never do: resolve one by unjoining either side.
/// </summary>
public static class JoinFailurePolicy
{
    public const string JoinField = "join";

    /// <summary>
    /// Resolves a join failure only when its definition is auto-resolvable and every failing
    /// element is owned; otherwise reports the unowned elements and leaves them joined.
    /// <paramref name="isOwned"/> must return <c>true</c> for an element this tool created
    /// and can still answer for.
    /// </summary>
    public static JoinFailureDecision Decide(
        System.Guid failureDefinitionId,
        IReadOnlyCollection<System.Guid> autoResolveIds,
        IReadOnlyList<long> failingElementIds,
        Func<long, bool> isOwned)
    {
        ArgumentNullException.ThrowIfNull(autoResolveIds);
        ArgumentNullException.ThrowIfNull(failingElementIds);
        ArgumentNullException.ThrowIfNull(isOwned);

        // A definition outside the auto-resolve set is left to Revit, and no element is reported
        // as unowned.
        if (!autoResolveIds.Contains(failureDefinitionId))
        {
            return new JoinFailureDecision(false, Array.Empty<long>());
        }

        // With no elements, "every element owned" would hold vacuously. The failure is refused
        // instead of resolved.
        if (failingElementIds.Count == 0)
        {
            return new JoinFailureDecision(false, Array.Empty<long>());
        }

        // isOwned runs once per id, and every unowned id is reported, so one answer covers all of
        // them.
        var unowned = failingElementIds.Where(id => !isOwned(id)).ToList();
        if (unowned.Count > 0)
        {
            return new JoinFailureDecision(false, unowned);
        }

        return new JoinFailureDecision(true, Array.Empty<long>());
    }

    /// <summary>Ownership at the moment Revit asks, for wiring the policy to the ledger.</summary>
    /// <remarks>
    /// The element the failing transaction is creating counts as owned, as does any element
    /// <paramref name="ownsLiveElement"/> accepts.
    /// </remarks>
    public static Func<long, bool> OwnedOrBeingCreated(
        Func<long, bool> ownsLiveElement,
        Func<long?> beingCreated)
    {
        ArgumentNullException.ThrowIfNull(ownsLiveElement);
        ArgumentNullException.ThrowIfNull(beingCreated);

        // beingCreated is re-read on every query, so it reflects the element in progress when
        // Revit asks. A null never equals an id.
        return elementId => beingCreated() == elementId || ownsLiveElement(elementId);
    }

    /// <summary>
    /// The per-item answer for a geometry step refused by
    /// <see cref="JoinFailurePolicy.Decide"/>: the failure leaves the model unchanged by
    /// design, so creating the element anyway could only produce a new, unverified join,
    /// and editing one leaves the old geometry standing with nothing said.
    /// </summary>
    public static InapplicableIntent UnownedJoinRefusal(
        string sourceName,
        string elementKind,
        IReadOnlyList<long> unownedElementIds,
        JoinBlockedOperation operation)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourceName);
        ArgumentException.ThrowIfNullOrEmpty(elementKind);
        ArgumentNullException.ThrowIfNull(unownedElementIds);
        // The reason text lists the unowned ids, so an empty list would leave it naming nobody.
        if (unownedElementIds.Count == 0)
        {
            throw new ArgumentException(
                "an unowned-join refusal names at least one unowned element", nameof(unownedElementIds));
        }

        // Each operation pairs what was attempted with what is left in the model afterwards.
        var (action, consequence) = operation switch
        {
            JoinBlockedOperation.Create => (
                $"create the {elementKind}",
                "not created (Revit rolled the transaction back)"),
            JoinBlockedOperation.StampIdentity => (
                $"stamp the {elementKind}'s identity (IFC GlobalId and source name)",
                ElementIdentityStamp.UnstampedConsequence(elementKind)),
            JoinBlockedOperation.Update => (
                $"update the {elementKind}",
                "unchanged (Revit rolled the transaction back)"),
            _ => throw new ArgumentOutOfRangeException(nameof(operation), operation,
                "unknown join-blocked operation"),
        };

        return new InapplicableIntent(
            sourceName,
            JoinField,
            action,
            consequence,
            UnownedJoinReason(elementKind, unownedElementIds),
            Severity: "high");
    }

    /// <summary>The user-visible reason a join failure's elements are unowned.</summary>
    /// <remarks>
    /// Worded for the engineer, not the tool: nobody can act on "resolving it would unjoin
    /// those elements" without being told what to do.
    /// </remarks>
    public static string UnownedJoinReason(string elementKind, IReadOnlyList<long> unownedElementIds) =>
        $"Revit could not keep the {elementKind} joined to element id(s) {string.Join(", ", unownedElementIds)}; " +
        "ownership could not be verified. " +
        $"Resolving it would unjoin those elements, and FennoRa never changes geometry without verified ownership — " +
        $"unjoin them in Revit, or move the {elementKind} in the design so it does not meet them";
}
