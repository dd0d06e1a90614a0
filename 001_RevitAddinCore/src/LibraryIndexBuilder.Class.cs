namespace RevitAddin.Core;

/// <summary>
/// Builds the family index from the user's library folders, off the caller's thread, and publishes
/// each finished build as <see cref="Current"/>. A failed rebuild keeps the index found before.
/// </summary>
public sealed class LibraryIndexBuilder
{
    private readonly Func<IReadOnlyList<string>> _folders;
    private readonly Func<string, LibraryRootScanResult> _scan;
    private readonly Action<string, Exception>? _failed;
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SemaphoreSlim _one = new(1, 1);
    private LibraryFamilyIndex _current = new([]);

    /// <param name="folders">The library folders, read again on every build.</param>
    /// <param name="scan">Reads one folder (see <see cref="LibraryRootScan.Scan"/>).</param>
    /// <param name="failed">Told about a build that failed, and about a folder that does not exist.</param>
    public LibraryIndexBuilder(
        Func<IReadOnlyList<string>> folders,
        Func<string, LibraryRootScanResult> scan,
        Action<string, Exception>? failed = null)
    {
        _folders = folders ?? throw new ArgumentNullException(nameof(folders));
        _scan = scan ?? throw new ArgumentNullException(nameof(scan));
        _failed = failed;
    }

    /// <summary>Completes when the first build has finished, whether or not it succeeded.</summary>
    public Task Ready => _ready.Task;

    /// <summary>The latest published index; empty until the first build succeeds.</summary>
    public LibraryFamilyIndex Current => Volatile.Read(ref _current);

    /// <summary>
    /// Reads every folder again and publishes the new index. Builds run one at a time; true when
    /// this build was published, false when it failed and the earlier index stays.
    /// </summary>
    public async Task<bool> Rebuild()
    {
        await _one.WaitAsync().ConfigureAwait(false);
        try
        {
            LibraryFamilyIndex built = await Task.Run(Build).ConfigureAwait(false);
            Volatile.Write(ref _current, built);
            return true;
        }
        catch (Exception e)
        {
            _failed?.Invoke("family library index", e);
            return false;
        }
        finally
        {
            _one.Release();
            _ready.TrySetResult();
        }
    }

    private LibraryFamilyIndex Build()
    {
        List<LibraryFamily> families = [];
        Dictionary<string, string> names = new(StringComparer.Ordinal);
        List<LibraryRootStatus> statuses = [];
        // Folders keep their listed order, so an earlier library's family shadows a later one's.
        foreach (string folder in _folders())
        {
            string root = LibraryFolderSettings.Normalize(folder);
            LibraryRootScanResult result;
            // A folder that does not exist raises from the scan, which leaves naming why to its
            // caller: it is told with its reason and kept as an offline library, the others read on.
            try { result = _scan(root); }
            catch (DirectoryNotFoundException missing)
            {
                _failed?.Invoke(root, missing);
                result = new LibraryRootScanResult([], [], [], null, 0,
                    LibraryRootStatus.OfflineLibrary(LibraryRoot.DisplayNameOf(root, null)), $"{root} does not exist");
            }
            families.AddRange(result.Families);
            names[root] = LibraryRoot.DisplayNameOf(root, null);
            statuses.Add(result.Status);
        }
        return new LibraryFamilyIndex(families, names, statuses);
    }
}
