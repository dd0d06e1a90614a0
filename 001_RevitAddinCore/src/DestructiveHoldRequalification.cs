using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// This process's record of which loaded types were requalified and on what
/// evidence, which warnings are due, and which have already been given once.
/// All state is guarded by a single lock.
/// </summary>
public sealed class DestructiveHoldRequalification
{
    private readonly object _gate = new();
    // Warnings that are due but not yet made, by type name, with the element id
    // they will be made for and the fields the model had edited.
    private readonly Dictionary<string, (long ElementId, string[] EditedFields)> _due = [];
    // The edits the model itself made to each loaded type that are not yet part
    // of a due warning.
    private readonly Dictionary<string, HashSet<string>> _editedFields = [];
    /// <summary>
    /// Several names may map to one Unique ID. Evidence is keyed by the ID, so the latest Requalify
    /// for that ID wins.
    /// </summary>
    private readonly Dictionary<string, string> _uniqueIdByName = [];
    private readonly Dictionary<string, (string Evidence, string Replacing)> _evidenceByUniqueId = [];
    /// <summary>
    /// Unique IDs already warned about since their last requalification. WarnsFirst adds to it and
    /// Requalify removes from it.
    /// </summary>
    private readonly HashSet<string> _warned = [];

    /// <summary>
    /// Moves the name's pending edited fields into a due warning, sorted ordinally so the report
    /// lists them in a stable order. With no pending edits the warning carries an empty list. A
    /// later call for the same name replaces the earlier due entry, element id and fields alike.
    /// </summary>
    internal void PersonsEditAbsorbed(string name, long elementId)
    {
        lock (_gate)
        {
            var fields = _editedFields.Remove(name, out var edited) ? edited.Order(StringComparer.Ordinal).ToArray() : [];
            _due[name] = (elementId, fields);
        }
    }

    /// <summary>
    /// Records a queued edit to this type: a warning still due for it is folded
    /// back into its edited fields, the new fields are added, and any evidence
    /// held for the type is forgotten.
    /// </summary>
    internal void PersonsEditQueued(string name, IEnumerable<string> fields)
    {
        lock (_gate)
        {
            // Folding a not-yet-made warning back keeps its fields, so they are reported once, in
            // whichever warning is made later.
            if (_due.Remove(name, out var due))
            {
                EditedLocked(name).UnionWith(due.EditedFields);
            }

            EditedLocked(name).UnionWith(fields);

            // An edit the model made after the last requalification of this name
            // makes belonging here a coincidence until every loaded type is built
            // again - which is what the transmission queued this undo behind does.
            if (_uniqueIdByName.Remove(name, out var previousId))
            {
                _evidenceByUniqueId.Remove(previousId);
            }
        }
    }

    private HashSet<string> EditedLocked(string name)
    {
        if (!_editedFields.TryGetValue(name, out var edited))
        {
            edited = new HashSet<string>(StringComparer.Ordinal);
            _editedFields.Add(name, edited);
        }

        return edited;
    }

    internal void ForgetDue()
    {
        lock (_gate)
        {
            _due.Clear();
            // Also drops edits not yet absorbed, so neither due warnings nor pending fields carry
            // into the next batch.
            _editedFields.Clear();
        }
    }

    // The run's whole batch, atomically (the report wants one coherent set, and
    // the interleaving that matters is gathering-time, not report-time). Clears
    // the batch: one report per run, however many elements come later.
    internal IReadOnlyList<(string Name, long ElementId, string[] EditedFields)> TakeDue()
    {
        lock (_gate)
        {
            var due = _due.OrderBy(entry => entry.Key, StringComparer.Ordinal)
                .Select(entry => (entry.Key, entry.Value.ElementId, entry.Value.EditedFields)).ToArray();
            _due.Clear();
            return due;
        }
    }

    /// <summary>Whether a warning really is due for this name and has not been made -
    /// the report's gate.</summary>
    public bool IsDue(string name)
    {
        lock (_gate) return _due.ContainsKey(name);
    }

    /// <summary>
    /// Records the evidence that requalified this type and its Unique ID. A new
    /// evidence value for a name already held replaces the old, and the type's
    /// next warning counts as its first again.
    /// </summary>
    public void Requalify(string name, string nativeUniqueId, string evidence, string replacing)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentException.ThrowIfNullOrEmpty(nativeUniqueId);
        ArgumentException.ThrowIfNullOrEmpty(evidence);
        lock (_gate)
        {
            // The evidence of the ID this name held before is dropped even when the ID is
            // unchanged; it is written again below.
            if (_uniqueIdByName.Remove(name, out var previousId))
            {
                _evidenceByUniqueId.Remove(previousId);
            }

            _uniqueIdByName[name] = nativeUniqueId;
            _evidenceByUniqueId[nativeUniqueId] = (evidence, replacing);
            // Clearing the mark is what makes the next WarnsFirst for this ID return true.
            _warned.Remove(nativeUniqueId);
        }
    }

    /// <summary>The evidence currently holding for this Unique ID, or null when
    /// none is held.</summary>
    public string? EvidenceFor(string nativeUniqueId)
    {
        lock (_gate) return _evidenceByUniqueId.TryGetValue(nativeUniqueId, out var held) ? held.Evidence : null;
    }

    /// <summary>Every Unique ID evidence is currently held for, under whatever name.</summary>
    public IReadOnlySet<string> RequalifiedUniqueIds
    {
        get { lock (_gate) return _evidenceByUniqueId.Keys.ToHashSet(StringComparer.Ordinal); }
    }

    /// <summary>The model rewrote this type after its evidence was taken: unless
    /// the stored value is the one the evidence was replacing, the evidence and
    /// every name mapped to this Unique ID are forgotten.</summary>
    public void Recorded(string nativeUniqueId, string stored)
    {
        lock (_gate)
        {
            // A rewrite to exactly the value the evidence replaced leaves the evidence in place.
            // With no evidence held there is nothing to forget.
            if (!_evidenceByUniqueId.TryGetValue(nativeUniqueId, out var held) || held.Replacing == stored) return;
            _evidenceByUniqueId.Remove(nativeUniqueId);
            // The names are snapshotted first because a Dictionary cannot be changed while it is
            // being enumerated.
            foreach (var name in _uniqueIdByName.Where(entry => entry.Value == nativeUniqueId).Select(entry => entry.Key).ToArray())
            {
                _uniqueIdByName.Remove(name);
            }
        }
    }

    /// <summary>Whether an alert made about this type is its first <i>since its
    /// requalification</i>.</summary>
    public bool WarnsFirst(string nativeUniqueId)
    {
        // HashSet.Add is true only for an ID not yet present, so one caller per requalification
        // sees true.
        lock (_gate) return _warned.Add(nativeUniqueId);
    }
}
