using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The disposition of every binding of an ACCEPTED checkpoint against the current native file: the
/// bindings still verified, the ones carried under their current name because the design still
/// names them, and the ones whose own native-deletion evidence authorizes their deletion.
/// </summary>
public sealed record AcceptedCheckpointPartition(
    IReadOnlyDictionary<string, AppliedBaselineRecord> Verified,
    IReadOnlyList<NativeCheckpointEntry> Carried,
    IReadOnlyList<NativeCheckpointEntry> PendingDeletions)
{
    /// <summary>
    /// Sorts each applied binding into Verified, Carried or PendingDeletions. A non-pending binding
    /// with no native element, no prior entry or no deletion evidence lands in none of them, while
    /// a pending one throws instead.
    /// </summary>
    public static AcceptedCheckpointPartition Of(
        IReadOnlyDictionary<string, AppliedBaselineRecord> applied,
        IReadOnlySet<string> unverified,
        AcceptedCheckpoint? prior,
        ModelSnapshot snapshot,
        Func<string, string?> liveNativeUniqueId,
        IReadOnlySet<string>? pending = null,
        Func<string, string?>? liveDesignUid = null,
        Func<string, bool>? currentIdentityProven = null,
        Func<string, bool>? uidCannotBeCarried = null)
    {
        ArgumentNullException.ThrowIfNull(applied);
        ArgumentNullException.ThrowIfNull(unverified);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(liveNativeUniqueId);

        var verified = new Dictionary<string, AppliedBaselineRecord>(StringComparer.Ordinal);
        var carried = new List<NativeCheckpointEntry>();
        var deletions = new List<NativeCheckpointEntry>();
        // Prior entries from another project or branch are ignored, so every binding then finds no
        // prior entry.
        var priorEntries = new PriorEntries(prior, snapshot);
        // The names the design answers for (as AcceptedCheckpoint.NamedByDesign reads them): a binding
        // the design no longer names is verified against nothing, so its prior entry decides below.
        var designNames = AcceptedCheckpoint.DesignNames(snapshot);
        foreach (var (name, recorded) in applied)
        {
            // A null pending set means nothing is pending.
            var isPending = pending?.Contains(name) is true;
            if (!unverified.Contains(name) && !isPending && designNames.Contains(name))
            {
                verified.Add(name, recorded);
                continue;
            }
            // Only bindings that are unverified, pending or no longer named reach the native lookup.
            var nativeId = liveNativeUniqueId(name);
            if (nativeId is null)
            {
                // An unverified binding without a native element is dropped; a PENDING one has no
                // accepted evidence and fails closed.
                if (isPending) throw new InvalidOperationException(
                    "The pending native write for '" + name + "' has no matching accepted evidence.");
                continue;
            }
            // The prior entry of this native element: by name, or else by native identity (a rename).
            var entry = priorEntries.Find(name, nativeId);
            if (entry is null)
            {
                if (isPending) throw new InvalidOperationException(
                    "The pending native write for '" + name + "' has no matching accepted evidence.");
                continue;
            }
            // A rename whose current identity is proven carries the prior entry under its current name.
            if (entry.SourceName != name && currentIdentityProven?.Invoke(name) is true)
                entry = CarryUnderCurrentIdentity(entry, snapshot, name, liveDesignUid, uidCannotBeCarried);
            // A binding the design still names carries the accepted basis UNDER ITS CURRENT NAME.
            if (priorEntries.NamedByDesign(entry))
            {
                // Repeating the carry after a rename is harmless. The DesignUid now equals the
                // current one, so the check cannot throw.
                entry = CarryUnderCurrentIdentity(entry, snapshot, name, liveDesignUid, uidCannotBeCarried);
                carried.Add(entry);
                continue;
            }
            // Otherwise the entry's own deletion evidence decides; a pending binding without it
            // fails closed.
            if (entry.AuthorizesDeletion(recorded, liveNativeUniqueId(name)))
                deletions.Add(entry);
            else if (isPending) throw new InvalidOperationException(
                "The pending deletion of '" + name + "' has no accepted deletion evidence.");
        }
        return new(verified, carried, deletions);
    }

    static NativeCheckpointEntry CarryUnderCurrentIdentity(
        NativeCheckpointEntry entry,
        ModelSnapshot snapshot,
        string name,
        Func<string, string?>? liveDesignUid,
        Func<string, bool>? uidCannotBeCarried)
    {
        // The CURRENT identity under the name — not the carried one.
        var currentUid = ElementBindingIdentity.UidForSnapshot(snapshot, name);
        // Null and empty identities compare equal. Without a liveDesignUid callback, a differing
        // identity always throws unless uidCannotBeCarried returns true.
        if ((entry.DesignUid ?? "") != (currentUid ?? ""))
        {
            // A differing identity advances only when the model cannot carry the parameter at all,
            // or when the live value already shows the current identity written.
            if (!(uidCannotBeCarried?.Invoke(name) ?? false)
                && (liveDesignUid?.Invoke(name) ?? null) != (currentUid ?? ""))
                throw new InvalidOperationException(
                    "The native design identity for '" + name + "' was not written; its accepted identity cannot advance.");
        }
        // The carried entry keeps its native id, fingerprint and read basis. Only the name, server
        // key and design uid move to the current name.
        return entry with
        {
            SourceName = name,
            ServerKey = ElementBindingIdentity.ForSnapshot(snapshot, name).ServerKey,
            DesignUid = currentUid,
        };
    }

    /// <summary>
    /// Prior inventory AND bindings-backstop entries, keyed for the disposition decision.
    /// </summary>
    sealed class PriorEntries
    {
        /// <summary>
        /// Keyed by SourceName across inventory and pending deletions. A name that appears in both
        /// lists makes ToDictionary throw in the constructor.
        /// </summary>
        readonly Dictionary<string, NativeCheckpointEntry> _byName;
        readonly ModelSnapshot _snapshot;
        /// <summary>
        /// Built on first use from _byName. A NativeUniqueId shared by two entries makes that build
        /// throw.
        /// </summary>
        Dictionary<string, NativeCheckpointEntry>? _byNativeId;
        /// <summary>
        /// Cached so that the snapshot's predicate is built only once per partition.
        /// </summary>
        Func<NativeCheckpointEntry, bool>? _namedByDesign;

        public PriorEntries(AcceptedCheckpoint? prior, ModelSnapshot snapshot)
        {
            _snapshot = snapshot;
            var priorProject = prior?.Snapshot;
            // Cross-project bindings are unrelated model memory: a same-numbered element from another
            // project cannot name this project's server keys.
            if (priorProject is not null
                && (priorProject.ProjectId != snapshot.ProjectId || priorProject.BranchId != snapshot.BranchId))
                prior = null;
            // Inventory gains and bindings-backstop losses alike: either's native identity must line up
            // with the live model.
            _byName = (prior?.Inventory ?? Array.Empty<NativeCheckpointEntry>())
                .Concat(prior?.PendingDeletions ?? Array.Empty<NativeCheckpointEntry>())
                .ToDictionary(entry => entry.SourceName, StringComparer.Ordinal);
        }

        /// <summary>
        /// Whether one entry names a DESIGN element now: a rename/renumber under a carried identity is
        /// then certain and must not authorize deletion (a false_delete_on_rename).
        /// </summary>
        public bool NamedByDesign(NativeCheckpointEntry entry)
            => (_namedByDesign ??= AcceptedCheckpoint.NamedByDesign(_snapshot))(entry);

        /// <summary>
        /// The prior entry of THIS native element without regard to its name (renames under a
        /// carried identity). Built lazily: an obsolete key is the rare case.
        /// </summary>
        public NativeCheckpointEntry? Find(string name, string nativeId)
        {
            // A name match counts only for the same native element. A name now held by another
            // element falls through to the native-id lookup.
            if (_byName.TryGetValue(name, out var byName) && nativeId == byName.NativeUniqueId) return byName;
            _byNativeId ??= _byName.Values.ToDictionary(entry => entry.NativeUniqueId, StringComparer.Ordinal);
            // An entry the design still names belongs to that name, not to a rename.
            return _byNativeId.TryGetValue(nativeId, out var byNativeId) && !NamedByDesign(byNativeId)
                ? byNativeId : null;
        }

    }
}
