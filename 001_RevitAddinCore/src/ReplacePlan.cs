using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The rules that govern one create-then-delete replace: whether the
/// replacement is created before or after the source is deleted, which
/// removals a reply may report besides the source, and what is carried over
/// from the source to its replacement.
/// </summary>
public sealed record ReplacePlan(
    ReplaceOrder Order,
    IReadOnlySet<long> AllowedRemovals,
    CarryOverRule CarryOver)
{
    /// <summary>
    /// The fields of a created element that this plan authorizes. Defaults to
    /// an empty list rather than null, so an unset value authorizes nothing.
    /// </summary>
    public IReadOnlyList<ElementField> AuthorizedFields { get; init; } =
        Array.Empty<ElementField>();

    /// <summary>The one place the create order is decided. Openings, slab
    /// openings, grids and strip footings delete first; every other command,
    /// including isolated and combined footings, creates first.</summary>
    public static ReplaceOrder OrderFor(IElementCommand target)
    {
        // The kind check is an ordinal, case-sensitive comparison, so only "strip" deletes first;
        // any other footing kind, including "Strip", creates first.
        return target switch
        {
            CreateOpeningCommand
            or CreateSlabOpeningCommand
            or CreateGridCommand
                => ReplaceOrder.DeleteFirst,
            CreateFootingCommand f when f.FootingKind == "strip"
                => ReplaceOrder.DeleteFirst,
            _ => ReplaceOrder.CreateFirst,
        };
    }

    /// <summary>The plan a dispatched operation travels with.</summary>
    public static ReplacePlan For(IElementCommand target, IReadOnlySet<long> allowedRemovals) =>
        new(OrderFor(target), allowedRemovals, CarryOverRule.For(target));

    /// <summary>Every id a reply read back as removed that was not expected
    /// to go: anything other than the replaced source or an allowed removal.</summary>
    /// <param name="replacedId">The source element the replace removes.</param>
    /// <param name="removedIds">The ids the reply reports as removed.</param>
    public IReadOnlyList<long> UnexpectedRemovals(long replacedId, IReadOnlyCollection<long> removedIds) =>
        UnexpectedRemovals(replacedId, removedIds, null, Array.Empty<long>());

    /// <summary>
    /// Unexpected removals for create-then-delete when the replacement owns
    /// parts created by the same command. Those parts are not extra host
    /// removals; the replacement itself being removed is unexpected.
    /// </summary>
    public IReadOnlyList<long> UnexpectedRemovals(
        long replacedId,
        IReadOnlyCollection<long> removedIds,
        long replacementId,
        IReadOnlyCollection<long> replacementParts) =>
        UnexpectedRemovals(replacedId, removedIds, (long?)replacementId, replacementParts);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the replacement itself is always reported, even if it
    /// is also the source or an allowed removal. Example: source 5, replacement 9, allowed {7},
    /// parts {10}; removed [5, 7, 9, 10, 11] gives [9, 11]. Order and duplicates follow removedIds.
    /// </summary>
    private List<long> UnexpectedRemovals(
        long replacedId,
        IReadOnlyCollection<long> removedIds,
        long? replacementId,
        IReadOnlyCollection<long> replacementParts) =>
        removedIds
            .Where(
                id => (replacementId is not null && id == replacementId.Value)
                    || id != replacedId
                        && !AllowedRemovals.Contains(id)
                        && !replacementParts.Contains(id))
            .ToList();
}
