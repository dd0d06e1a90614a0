using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Decides, entry by entry, whether a capture may keep the prior accepted checkpoint's entry
/// instead of reading the element again. An entry is kept only when nothing it reaches was
/// touched, its native versions are those the prior checkpoint accepted, its baseline is the
/// one it was read under, and its design is unchanged. Each entry not kept records why.
/// </summary>
public sealed class AcceptedEntryReuse
{
    private readonly Dictionary<string, NativeCheckpointEntry> _priorEntries;
    private readonly IReadOnlyDictionary<string, Guid?> _priorVersions;
    private readonly Dictionary<string, string> _priorDesigns;
    private readonly Dictionary<string, string> _designs;
    private readonly IReadOnlySet<string> _touched;
    private readonly Dictionary<string, string> _notKept = new(StringComparer.Ordinal);

    public AcceptedEntryReuse(AcceptedCheckpoint? prior, ModelSnapshot snapshot, IReadOnlySet<string> touched)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _touched = touched ?? throw new ArgumentNullException(nameof(touched));
        _priorEntries = prior == null
            ? new Dictionary<string, NativeCheckpointEntry>(StringComparer.Ordinal)
            : prior.Inventory.ToDictionary(entry => entry.SourceName, StringComparer.Ordinal);
        _priorVersions = prior?.NativeVersions
            ?? new Dictionary<string, Guid?>(StringComparer.Ordinal);
        _priorDesigns = prior == null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : DesignsOf(prior.Snapshot);
        _designs = DesignsOf(snapshot);
    }

    /// <summary>Why each entry was not kept, keyed by its source name.</summary>
    public IReadOnlyDictionary<string, string> NotKeptBecause => _notKept;

    /// <summary>
    /// The prior entry when it may be kept as it stands, else null (and the reason is recorded).
    /// <paramref name="reach"/> is asked only when every cheaper test passed; an empty reach
    /// means it could not be proven, so the entry is read again.
    /// </summary>
    public NativeCheckpointEntry? Unchanged(
        string sourceName,
        string nativeUniqueId,
        AppliedBaselineRecord baseline,
        IReadOnlyDictionary<string, Guid?> liveVersions,
        Func<IReadOnlyCollection<string>> reach)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(liveVersions);
        ArgumentNullException.ThrowIfNull(reach);
        if (!_priorEntries.TryGetValue(sourceName, out var entry))
            return NotKept(sourceName, "new");
        if (!string.Equals(entry.NativeUniqueId, nativeUniqueId, StringComparison.Ordinal))
            return NotKept(sourceName, "rebound");
        if (!string.Equals(entry.AppliedFingerprint, baseline.Fingerprint, StringComparison.Ordinal))
            return NotKept(sourceName, "reapplied");
        if (!_designs.TryGetValue(sourceName, out var design)
            || !_priorDesigns.TryGetValue(sourceName, out var priorDesign)
            || !string.Equals(design, priorDesign, StringComparison.Ordinal))
            return NotKept(sourceName, "design");
        if (_touched.Contains(nativeUniqueId))
            return NotKept(sourceName, "touched");
        if (!SameVersion(nativeUniqueId, liveVersions))
            return NotKept(sourceName, "version");
        var reached = reach();
        if (reached.Count == 0)
            return NotKept(sourceName, "reach");
        foreach (var uid in reached)
        {
            if (_touched.Contains(uid))
                return NotKept(sourceName, "touched");
            if (!SameVersion(uid, liveVersions))
                return NotKept(sourceName, "version");
        }
        return entry;
    }

    // A version the prior checkpoint did not record, or one that moved since, is not the same.
    private bool SameVersion(string uid, IReadOnlyDictionary<string, Guid?> liveVersions)
        => _priorVersions.TryGetValue(uid, out var accepted)
           && liveVersions.TryGetValue(uid, out var live)
           && accepted == live;

    private NativeCheckpointEntry? NotKept(string sourceName, string reason)
    {
        _notKept[sourceName] = reason;
        return null;
    }

    private static Dictionary<string, string> DesignsOf(ModelSnapshot snapshot)
    {
        var designs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entity in snapshot.Entities)
        {
            if (string.IsNullOrEmpty(entity.Name)) continue;
            // A name that stands twice cannot identify one design, so it is never kept.
            designs[entity.Name] = designs.ContainsKey(entity.Name)
                ? "\0ambiguous:" + Guid.NewGuid()
                : JsonSerializer.Serialize(entity);
        }
        return designs;
    }
}
