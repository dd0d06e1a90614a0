using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The pure part of persisting one group's results: which record map
/// the group's write carries and whether it is written at all. The
/// Revit-bound orchestration stays in the add-in.
/// </summary>
public static class AppliedBaselineWrite
{
    /// <summary>
    /// A map limited to the group's selected changes (bulk selection,
    /// ADR-0004): a skipped record stays as it was. With no selection
    /// set the proposal persists whole.
    /// </summary>
    public static IReadOnlyDictionary<string, AppliedBaselineRecord> ForSelectedChanges(
        IReadOnlyDictionary<string, AppliedBaselineRecord> persisted,
        IReadOnlyDictionary<string, AppliedBaselineRecord> proposed,
        IReadOnlySet<string>? selectedNames)
    {
        // With no selection the proposal persists whole. An empty selection keeps the persisted
        // map as it is.
        if (selectedNames is null)
            return proposed;
        // Example: persisted {A, B}, proposed {A', C} and selected {A, C} give {B, A', C}. A
        // selected name missing from the proposal is removed. Add cannot collide, since the
        // selected names were filtered out first.
        var merged = persisted
            .Where(pair => !selectedNames.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        foreach (var name in selectedNames)
            if (proposed.TryGetValue(name, out var record))
                merged.Add(name, record);
        return merged;
    }

    /// <summary>
    /// The persisted map with each binding's record also written under
    /// the source name its element is now paired with, so a renamed
    /// element keeps its record (docs/LevelRenames.md).
    /// </summary>
    public static IReadOnlyDictionary<string, AppliedBaselineRecord> MatchReconciledNames(
        IReadOnlyDictionary<string, AppliedBaselineRecord> persisted,
        IReadOnlyList<ReconciledBinding> bindings)
    {
        // Only a unique element match moves a key: two persisted
        // records on one element must both survive.
        var boundTo = persisted
            .GroupBy(pair => pair.Value.ElementId)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        // The old key stays, so a moved record is then held under both names.
        var moved = new Dictionary<string, AppliedBaselineRecord>(persisted, StringComparer.Ordinal);
        foreach (var binding in bindings)
        {
            // The record is already stored under this name for this element, so there is nothing
            // to move.
            if (persisted.TryGetValue(binding.SourceName, out var bound)
                && bound.ElementId == binding.ElementId)
                continue;
            // This writes over whatever the binding's name held, even another element's record; a
            // later binding with the same name wins.
            if (boundTo.TryGetValue(binding.ElementId, out var onRecord))
            {
                var record = onRecord.Value;
                // The record takes the command's current fingerprint only
                // when its own is the same design under the old name;
                // otherwise it moves as it is.
                moved[binding.SourceName] = CommandFingerprint.MatchesBeforeRename(record.Fingerprint, binding.Command, onRecord.Key)
                    ? record with { Fingerprint = CommandFingerprint.Compute(binding.Command) }
                    : record;
            }
        }
        return moved;
    }

    /// <summary>
    /// Every live record marked stamp-pending where it already was or
    /// where its element's stamp is still pending; refused records
    /// stay as they are.
    /// </summary>
    public static IReadOnlyDictionary<string, AppliedBaselineRecord> WithStampsPending(
        IReadOnlyDictionary<string, AppliedBaselineRecord> fingerprints,
        Func<long, bool> stampPending)
    {
        ArgumentNullException.ThrowIfNull(fingerprints);
        ArgumentNullException.ThrowIfNull(stampPending);
        var marked = new Dictionary<string, AppliedBaselineRecord>(fingerprints.Count, StringComparer.Ordinal);
        // Pending is only ever set here, never cleared. The callback is never called for refused
        // records.
        foreach (var (name, record) in fingerprints)
            marked[name] = record.Refused is null
                ? record with { StampPending = record.StampPending || stampPending(record.ElementId) }
                : record;
        return marked;
    }

    /// <summary>
    /// Whether the next map has to be written: any change to a binding
    /// or a refusal always does; a change only to stamp state, or a
    /// dropped refused record, only when the group writes anyway.
    /// </summary>
    public static bool ShouldWrite(
        IReadOnlyDictionary<string, AppliedBaselineRecord> persisted,
        IReadOnlyDictionary<string, AppliedBaselineRecord> next,
        bool groupHoldsAWrite)
    {
        ArgumentNullException.ThrowIfNull(persisted);
        ArgumentNullException.ThrowIfNull(next);
        var ridesAlong = false;
        foreach (var (name, record) in next)
        {
            persisted.TryGetValue(name, out var old);
            var oldIsLive = old is not null && old.Refused is null;
            if (record.Refused is null)
            {
                if (BindingChanges(old, record))
                    return true;
                // old is not null here, because BindingChanges is true for a missing record.
                ridesAlong |= old!.StampPending != record.StampPending || old.Diverged != record.Diverged;
            }
            else
            {
                if (oldIsLive)
                    return true;
                // Records compare by value, so an unchanged refused record never forces a write.
                if (old != record)
                    return true;
            }
        }
        foreach (var (name, record) in persisted)
        {
            if (next.ContainsKey(name))
                continue;
            // Dropping a live record always writes; dropping a refused one only rides along.
            if (record.Refused is null)
                return true;
            ridesAlong = true;
        }
        // Example: if only StampPending flipped on one record, this is true just when
        // groupHoldsAWrite is.
        return ridesAlong && groupHoldsAWrite;
    }

    /// <summary>
    /// The elements whose live record in the next map binds anew.
    /// </summary>
    public static IReadOnlySet<long> ElementsRecordedAnew(
        IReadOnlyDictionary<string, AppliedBaselineRecord> persisted,
        IReadOnlyDictionary<string, AppliedBaselineRecord> next)
    {
        ArgumentNullException.ThrowIfNull(persisted);
        ArgumentNullException.ThrowIfNull(next);
        var recorded = new HashSet<long>();
        foreach (var (name, record) in next)
            if (record.Refused is null && BindingChanges(persisted.GetValueOrDefault(name), record))
                recorded.Add(record.ElementId);
        return recorded;
    }

    /// <summary>
    /// StampPending and Diverged are not part of the binding.
    /// </summary>
    private static bool BindingChanges(AppliedBaselineRecord? old, AppliedBaselineRecord record) =>
        old is null
        || old.Refused is not null
        || old.ElementId != record.ElementId
        || old.Adopted != record.Adopted
        || !string.Equals(old.Fingerprint, record.Fingerprint, StringComparison.Ordinal)
        || old.Held != record.Held;

    public static bool StampLeftPending(
        IReadOnlyDictionary<string, AppliedBaselineRecord> persisted,
        string name,
        long elementId)
    {
        var record = RecordOf(persisted, name, elementId);
        // Diverged counts as left pending here, but not in StampLags.
        return record is not null && (record.StampPending || record.Diverged);
    }

    public static bool StampLags(
        IReadOnlyDictionary<string, AppliedBaselineRecord> persisted,
        string name,
        long elementId)
    {
        var record = RecordOf(persisted, name, elementId);
        return record is not null && record.StampPending;
    }

    /// <summary>
    /// The record stored under the name, if it is bound to the element.
    /// </summary>
    public static AppliedBaselineRecord? RecordOf(
        IReadOnlyDictionary<string, AppliedBaselineRecord> persisted,
        string name,
        long elementId)
    {
        ArgumentNullException.ThrowIfNull(persisted);
        // A record stored under the name but bound to another element reads as none.
        if (!persisted.TryGetValue(name, out var record) || record.ElementId != elementId)
            return null;
        return record;
    }
}
