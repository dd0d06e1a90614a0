using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Captured-id → canonical-identity ledger (`ADR-1100`, `ADR-1700`). The canonical server key is immutable for
/// one created element; a later LLM-selected source parameter rename is applied explicitly and never rewrites
/// the key already in this object. Manual Revit GUID replacement never rebinds.
/// </summary>
public sealed class BindingLedger
{
    /// <summary>
    /// Every recorded element appears in exactly one id set, the one under its identity's
    /// ServerKey. Empty sets are removed, so a present key always has at least one element.
    /// </summary>
    private readonly Dictionary<long, ElementBindingIdentity> _elementToIdentity = new();
    private readonly Dictionary<string, HashSet<long>> _elementIdsByServerKey =
        new(StringComparer.Ordinal);
    private HashSet<string> _tracked = new(StringComparer.Ordinal);

    /// <summary>
    /// Bumped on every change to the recorded element set, including a rollback restore and <see cref="Reset"/>.
    /// Versions are compared for equality only: equal versions mean the captured undo is still a truthful inverse.
    /// </summary>
    public long OwnedSetVersion { get; private set; }

    /// <summary>Record (or refresh) the unique captured identity for a just-created element.</summary>
    public void RecordCreated(long elementId, string key)
    {
        RecordCreated(elementId, ElementBindingIdentity.From(key));
    }

    public void RecordCreated(long elementId, ElementBindingIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // Re-recording an equal identity returns without bumping the version, so a captured undo
        // stays valid.
        if (_elementToIdentity.TryGetValue(elementId, out ElementBindingIdentity? existing)
            && existing == identity)
        {
            return;
        }
        // Unindex the old server key first, or the element would stay listed under both keys.
        if (existing is not null)
        {
            RemoveFromServerKeyIndex(elementId, existing.ServerKey);
        }
        _elementToIdentity[elementId] = identity;
        AddToServerKeyIndex(elementId, identity.ServerKey);
        OwnedSetVersion++;
    }

    private void AddToServerKeyIndex(long elementId, string serverKey)
    {
        if (!_elementIdsByServerKey.TryGetValue(serverKey, out HashSet<long>? ids))
        {
            ids = new HashSet<long>();
            _elementIdsByServerKey.Add(serverKey, ids);
        }
        ids.Add(elementId);
    }

    /// <summary>Return the complete immutable identity for a current captured id. No flag or renamed-key lookup
    /// can mutate tracking scope, adoption marking, or targeted visual refresh.</summary>
    public ElementBindingIdentity? IdentityForElement(long elementId)
    {
        return _elementToIdentity.GetValueOrDefault(elementId);
    }

    /// <summary>
    /// Return the unique current captured identity for an original server key, including a renamed owned parameter.
    /// Ambiguity deliberately returns <see langword="null"/>; never fail back to a manual Revit GUID writer.
    /// </summary>
    public ElementBindingIdentity? IdentityForServerKey(string serverKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(serverKey);
        // A key is resolved only when exactly one element carries it. Example: a key on elements 7
        // and 9 gives null.
        return _elementIdsByServerKey.TryGetValue(serverKey, out HashSet<long>? ids) && ids.Count == 1
            ? _elementToIdentity[ids.First()]
            : null;
    }

    private void RemoveFromServerKeyIndex(long elementId, string serverKey)
    {
        // The indexer throws on an absent key. Callers pass the ServerKey of an identity still
        // recorded, which the index invariant keeps present.
        HashSet<long> ids = _elementIdsByServerKey[serverKey];
        ids.Remove(elementId);
        if (ids.Count == 0)
        {
            _elementIdsByServerKey.Remove(serverKey);
        }
    }

    /// <summary>
    /// Forget a deleted element. No fallback identity search is involved; a different duplicate owned by the same
    /// element must still be removed by its own captured id.
    /// </summary>
    public bool Forget(long elementId, string key)
    {
        return ForgetPair(elementId, key, bySourceName: false);
    }

    /// <summary>
    /// Forget a captured element only by its original source name. The renamed current parameter is intentionally
    /// irrelevant to deletion cleanup; ownership remains proven by temporary batch parameter IDs and captured ids.
    /// </summary>
    public bool ForgetSourceName(long elementId, string sourceName)
    {
        return ForgetPair(elementId, sourceName, bySourceName: true);
    }

    private bool ForgetPair(long elementId, string key, bool bySourceName)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // The key is checked before Remove, so a mismatched key leaves the element recorded.
        // Matching may use SourceName, but the index is always keyed by ServerKey.
        if (!_elementToIdentity.TryGetValue(elementId, out ElementBindingIdentity? identity)
            || !string.Equals(bySourceName ? identity.SourceName : identity.ServerKey, key, StringComparison.Ordinal)
            || !_elementToIdentity.Remove(elementId))
        {
            return false;
        }
        RemoveFromServerKeyIndex(elementId, identity.ServerKey);
        OwnedSetVersion++;
        return true;
    }

    /// <summary>Replace the owned-scope key set from a server snapshot (`group.keys_tracked`).</summary>
    public void SetTracked(IEnumerable<string> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // This replaces rather than merges, and does not bump OwnedSetVersion.
        _tracked = new HashSet<string>(keys, StringComparer.Ordinal);
    }

    /// <summary>
    /// Capture the exact element-to-identity map. The returned action restores that map, rebuilds the server-key
    /// index from it, and bumps the owned-set version; the owned key set is left as it is.
    /// </summary>
    public Action CaptureRollback()
    {
        // The pairs are snapshotted now, so records or forgets made after capture do not change
        // what the rollback restores.
        var captured = _elementToIdentity.ToArray();
        return () =>
        {
            _elementToIdentity.Clear();
            // The index is rebuilt from the restored map rather than saved separately, keeping the
            // two in step. The tracked set is left untouched.
            _elementIdsByServerKey.Clear();
            foreach ((long element, ElementBindingIdentity identity) in captured)
            {
                _elementToIdentity.Add(element, identity);
                AddToServerKeyIndex(element, identity.ServerKey);
            }
            // The version moves forward from its current value, never back to the captured one, so
            // an older stamp cannot become equal again.
            long version = OwnedSetVersion;
            OwnedSetVersion = version + 1;
        };
    }

    /// <summary>Drop all recording to empty, including `OwnedKeys` and this ledger's adoption-gate view.
    /// Runtime-only: the supervisor preserves the ledger across reconnect, and clears the server authority
    /// separately on its own schedule (`ADR-1100` §8).</summary>
    public void Reset()
    {
        _elementToIdentity.Clear();
        _elementIdsByServerKey.Clear();
        _tracked = new HashSet<string>(StringComparer.Ordinal);
        // One bump past any captured stamp proves "a token's capture-time set" is gone; correctness never depends
        // on the skipped integers — versions are compared for equality and never ordinally.
        OwnedSetVersion++;
    }

    /// <summary>The owned key set (`OwnedKeys`, S85/S61) used for adoption scope and ledger staleness.</summary>
    public IReadOnlyCollection<string> Tracked => _tracked;

    /// <summary>True if this Revit element is already owned by its captured identity.</summary>
    public bool IsOwned(long elementId) => _elementToIdentity.ContainsKey(elementId);

    /// <summary>Number of element ids recorded (runtime only; not the server's `BoundInstanceCount`).</summary>
    public int RecordedCount => _elementToIdentity.Count;

    /// <summary>
    /// Every element id the ledger still records. Read-only enumeration for cross-component accounting that must
    /// reach the bindings the ledger owns. It promises no
    /// identity: a catalog key recorded under a legacy naming convention stays stale by prefix, and a
    /// `ForgetSourceName` delete resolves against source names, so reconciliation needs the right key and cannot
    /// reuse that inverse path.
    /// </summary>
    public IReadOnlyCollection<long> OwnedElementIds() => _elementToIdentity.Keys;

    /// <summary>
    /// The element a server key names: the unique indexed element for that key, else the first recorded element
    /// carrying it. Returns false when no recorded element carries the key.
    /// </summary>
    public bool TryResolveSourceName(string key, out long elementId)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // Index and map stay in step, so a key missing from the index is never found by the scan
        // either. The scan only decides ambiguous keys, taking whichever matching element
        // dictionary enumeration yields first.
        if (_elementIdsByServerKey.TryGetValue(key, out HashSet<long>? ids) && ids.Count == 1)
        {
            elementId = ids.First();
            return true;
        }
        foreach ((long element, ElementBindingIdentity identity) in _elementToIdentity)
        {
            if (string.Equals(identity.ServerKey, key, StringComparison.Ordinal))
            {
                elementId = element;
                return true;
            }
        }
        elementId = default;
        return false;
    }

    /// <summary>
    /// Resolve an element to its key (`§5.4`/`§5.5`): recorded key, else adoption-by-GUID only when the
    /// GUID-recomputed key is in the owned key set, else <see langword="null"/>.
    /// </summary>
    /// <remarks>The caller must have already checked <c>IsRecordedInstance</c> / handled null.</remarks>
    public string? Resolve(long elementId, Func<long, string?> recomputeAdoptedGuid)
    {
        ArgumentNullException.ThrowIfNull(recomputeAdoptedGuid);
        // A recorded id never calls the callback. An adopted key counts only if it is in the
        // tracked set.
        return _elementToIdentity.TryGetValue(elementId, out ElementBindingIdentity? identity)
            ? identity.ServerKey
            : recomputeAdoptedGuid(elementId) is { } adoptedKey && _tracked.Contains(adoptedKey)
                ? adoptedKey
                : null;
    }

    /// <summary>Owned keys ARE tracked keys (`ClearBindingTargetIndexes` §5.3, byte-for-byte): first segment of
    /// `<c>BindingGroup.INSTANCE</c>.<c>PARAM</c>`, else the whole key.</summary>
    public static HashSet<string> TrackedKeysFrom(Bindings bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        var tracked = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in bindings.LastKnown)
        {
            // Example: "G1.I2.P3" yields "G1". A key with no dot is kept whole, and ".x" yields an
            // empty string.
            int dot = entry.Key.IndexOf('.');
            tracked.Add(dot >= 0 ? entry.Key[..dot] : entry.Key);
        }
        return tracked;
    }
}
