/*
 * Tracks two pieces of state. LazyExportFolder creates its folder path through the supplied
 * factory on the first read and passes it to the delete action only if it was ever created.
 * LevelApplyCompletion records, for one document key and base hash, the level names blocked by the
 * provision step and by the update step. Callers run Begin, then Start and Observe for each step;
 * BlockedNames adds the UnverifiedLevels marker until both steps have been observed.
 */
namespace RevitAddin.Core;

public sealed class LazyExportFolder
{
    private readonly object _gate = new();
    private readonly Func<string> _create;
    private readonly Action<string> _delete;
    private string? _path;

    public LazyExportFolder(Func<string> create, Action<string> delete)
    {
        _create = create ?? throw new ArgumentNullException(nameof(create));
        _delete = delete ?? throw new ArgumentNullException(nameof(delete));
    }

    public string Path
    {
        get
        {
            lock (_gate)
            {
                // The lock lets _create run once for concurrent readers; if it throws, _path stays
                // null and the next read calls it again.
                return _path ??= _create();
            }
        }
    }

    public void Delete()
    {
        string? path;
        // _path is not cleared, so reading Path after Delete returns the same path without
        // creating it again.
        lock (_gate) path = _path;
        // A folder that was never used has nothing to delete.
        if (path is not null) _delete(path);
    }
}

public sealed class LevelApplyCompletion
{
    public const string UnverifiedLevels = "Unverified Revit levels";

    private readonly HashSet<string> _provision = new(StringComparer.Ordinal);
    private readonly HashSet<string> _updates = new(StringComparer.Ordinal);

    private string? _documentKey;
    private string? _baseHash;

    private bool _provisionObserved;
    private bool _updatesObserved;

    public void Begin(string? documentKey, string? baseHash)
    {
        // A repeated Begin with the same key and hash keeps the observations already recorded.
        if (documentKey == _documentKey && baseHash == _baseHash)
        {
            return;
        }

        _documentKey = documentKey;
        _baseHash = baseHash;
        _provisionObserved = false;
        _updatesObserved = false;
        _provision.Clear();
        _updates.Clear();
    }

    public void UseDocument(string? documentKey)
    {
        if (documentKey != _documentKey)
        {
            Begin(documentKey, null);
        }
    }

    /// <summary>
    /// Only the flag is reset; the earlier names remain until the matching Observe replaces them.
    /// </summary>
    public void StartProvision() => _provisionObserved = false;
    public void StartUpdates() => _updatesObserved = false;

    public void ObserveProvision(IEnumerable<string> blocked)
    {
        _provision.Clear();
        _provision.UnionWith(blocked);
        _provisionObserved = true;
    }

    public void ObserveUpdates(IEnumerable<string> blocked)
    {
        _updates.Clear();
        _updates.UnionWith(blocked);
        _updatesObserved = true;
    }

    public bool Verified => _provisionObserved && _updatesObserved;

    public IReadOnlySet<string> BlockedNames()
    {
        var names = CombinedBlockedNames();
        // For example, provision {"L2"} with updates unobserved gives {"L2", UnverifiedLevels}.
        if (!Verified)
        {
            names.Add(UnverifiedLevels);
        }

        return names;
    }

    public IReadOnlySet<string> ObservedBlockedNames(string? documentKey, string? baseHash)
    {
        // A different key or hash gives an empty set, without the unverified marker.
        if (_documentKey != documentKey || _baseHash != baseHash)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        return CombinedBlockedNames();
    }

    private HashSet<string> CombinedBlockedNames()
    {
        var names = new HashSet<string>(_provision, StringComparer.Ordinal);
        names.UnionWith(_updates);
        return names;
    }

    public IReadOnlySet<string> HeldUpdateNames()
    {
        var names = new HashSet<string>(_updates, StringComparer.Ordinal);
        // For example, updates {A, B} and provision {B} give {A}.
        names.ExceptWith(_provision);
        return names;
    }
}
