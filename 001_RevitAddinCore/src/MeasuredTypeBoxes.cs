using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Memo of fabrication type boxes, keyed by the type's UniqueId. A null box is
/// memoized as DID NOT MODEL for that type.
///
/// Revit-free: this class owns the memo bookkeeping and is the only place the
/// exclusion of DID NOT MODEL results is defined.
/// </summary>
public sealed class MeasuredTypeBoxes
{
    /// <summary>
    /// Ordinal comparison, so unique ids that differ only in letter case are kept as separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, Measured> _byUniqueId
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Measurement trials performed so far.
    /// </summary>
    public int Trials { get; private set; }

    /// <summary>
    /// Set by <see cref="OweMeasurement"/>, read and cleared by
    /// <see cref="TakeOwedMeasurement"/>.
    /// </summary>
    private bool _measurementOwed;

    /// <summary>
    /// Arm the owed-measurement flag.
    /// </summary>
    public void OweMeasurement()
    {
        _measurementOwed = true;
    }

    /// <summary>
    /// Consume the owed-measurement flag: returns it and clears it.
    /// </summary>
    public bool TakeOwedMeasurement()
    {
        // Read and clear in one step: a second call returns false until OweMeasurement arms the
        // flag again.
        bool prev = _measurementOwed;
        _measurementOwed = false;
        return prev;
    }

    /// <summary>
    /// True and the box on a hit. The box is null for a type that has been asked and
    /// has no measurable body, so the boolean — not null-ness — is the "memoized"
    /// signal.
    /// </summary>
    public bool TryGet(string uniqueId, out double[]? box)
    {
        // A hit also covers a memoized DID NOT MODEL entry, whose Box is null.
        if (_byUniqueId.TryGetValue(uniqueId, out Measured? known))
        {
            box = known.Box;
            return true;
        }
        box = null;
        return false;
    }

    /// <summary>
    /// Record one box fetched by the caller's own call so a later Measure lookup
    /// finds it. Never increments the trial count.
    /// </summary>
    public void Record(string uniqueId, long typeId, long familyId, double[]? box)
        => _byUniqueId[uniqueId] = new Measured(typeId, familyId, box);

    /// <summary>
    /// Measure the given types: <paramref name="measure"/> is first asked for the
    /// whole list; a chunk it cannot answer is split in halves until single types,
    /// which are then recorded as DID NOT MODEL. At most
    /// <see cref="MaxTrialsPerMeasurement"/> trials are spent. Returns the number of
    /// trials this call performed (0 for an empty list).
    /// </summary>
    public int Measure(
        IReadOnlyList<TypeIdentity> types,
        Func<IReadOnlyList<TypeIdentity>, IReadOnlyList<double[]?>?> measure)
    {
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(measure);

        int spent = 0;
        // Depth-first over a stack: the first half is pushed last and so popped first, which keeps
        // types measured in list order. With 5 failing types, [0,1] is tried before [2,3,4].
        Stack<IReadOnlyList<TypeIdentity>> pending = new();
        pending.Push(types);

        while (pending.TryPop(out IReadOnlyList<TypeIdentity>? chunk))
        {
            // An empty chunk costs no trial, so an empty list returns 0. A split chunk always has
            // at least 2 types, so neither half is empty.
            if (chunk.Count == 0)
            {
                continue;
            }
            // The number of trials is bounded; types still pending when the
            // trials run out stay unrecorded.
            if (spent == MaxTrialsPerMeasurement)
            {
                // Isolating n types that all fail costs 2n-1 trials: 8 such types need 15 and fit
                // within 16, while 9 would need 17.
                break;
            }
            spent++;
            // Trials accumulates across calls; spent counts only this call.
            Trials++;

            // An answer must hold at least one box per chunk type, in chunk order; extra entries
            // are ignored.
            IReadOnlyList<double[]?>? boxes = measure(chunk);
            if (boxes != null)
            {
                // Every type of an answering chunk is recorded with its own box;
                // a null box is DID NOT MODEL for that type alone.
                for (int i = 0; i < chunk.Count; i++)
                {
                    // Overwrites any earlier entry under the same unique id.
                    Record(chunk[i], boxes[i]);
                }
            }
            else if (chunk.Count == 1)
            {
                // A lone unmeasurable type is DID NOT MODEL, recorded as such.
                Record(chunk[0], null);
            }
            else
            {
                int half = chunk.Count / 2;
                pending.Push(chunk.Skip(half).ToList());
                pending.Push(chunk.Take(half).ToList());
            }
        }

        return spent;
    }

    /// <summary>
    /// A type to measure: its unique id, type element id, and its symbol's family id.
    /// </summary>
    public sealed record TypeIdentity(string UniqueId, long TypeId, long FamilyId);

    /// <summary>
    /// TypeId and FamilyId are kept only so ForgetChanged can match them.
    /// </summary>
    private sealed record Measured(long TypeId, long FamilyId, double[]? Box);

    /// <summary>
    /// Record one type's measured outcome under its own unique id. A non-null box
    /// is memoized; null is DID NOT MODEL — memoized PER TYPE, so one failing type
    /// never costs the batch.
    /// </summary>
    private void Record(TypeIdentity type, double[]? box)
        => Record(type.UniqueId, type.TypeId, type.FamilyId, box);

    public const int MaxTrialsPerMeasurement = 16;

    /// <summary>
    /// Forget everything.
    /// </summary>
    public void Clear() => _byUniqueId.Clear();

    /// <summary>
    /// Forget every memoized box whose type id or family id is among the changed
    /// or deleted ids.
    /// </summary>
    public void ForgetChanged(IEnumerable<long> changedOrDeletedIds)
    {
        ArgumentNullException.ThrowIfNull(changedOrDeletedIds);

        // The ids are gathered once into a set, so each lookup is a hash check and the sequence is
        // enumerated only once.
        HashSet<long> changed = [.. changedOrDeletedIds];
        if (changed.Count == 0 || _byUniqueId.Count == 0)
        {
            return;
        }

        // A box is forgotten when either its own type or its family changed.
        foreach (string key in _byUniqueId
            .Where(pair => changed.Contains(pair.Value.TypeId)
                || changed.Contains(pair.Value.FamilyId))
            .Select(pair => pair.Key)
            .ToList())
        {
            // The keys were copied with ToList beforehand, because removing from the dictionary
            // while enumerating it would throw.
            _byUniqueId.Remove(key);
        }
    }

}
