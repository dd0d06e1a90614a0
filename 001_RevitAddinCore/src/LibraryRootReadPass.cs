using System.IO;
using System.Xml;

namespace RevitAddin.Core;

// One root's pass of the library scan: the files the root's listing offers that its scan cache holds
// under the same stamp come back from the cache, the rest are read. A cloud placeholder is skipped
// outright rather than read. Reading stops once the root's read budget is spent, and a root whose
// probe reads run slow is abandoned wholesale.
internal sealed class LibraryRootReadPass(
    string root, Func<string, string> readPartAtom, LibraryScanLimits limits, IClock clock, bool probing)
{
    private readonly List<TimeSpan> _probeReads = [];
    private int _misses, _notReadYet, _placeholders;
    private bool _slow;

    public List<LibraryRootScanCachedFile> Kept { get; } = [];
    public List<LibraryFamily> Uncached { get; } = [];
    public List<string> Skipped { get; } = [];
    // Catalogs the read refused whole (documented cap, REQ-027).
    public List<string> CatalogProblems { get; } = [];
    public int FilesRead { get; private set; }

    public void Run(IReadOnlyList<LibraryFileEntry> listing, IReadOnlyDictionary<string, LibraryRootScanCachedFile> cached)
    {
        // Catalog lookup ignores case; on duplicate paths the first listing entry wins.
        Dictionary<string, LibraryFileEntry> all = new(StringComparer.OrdinalIgnoreCase);
        foreach (LibraryFileEntry entry in listing.Where(entry => entry.Path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))
        {
            all.TryAdd(entry.Path, entry);
        }
        TimeSpan start = clock.Now;
        // Ordinal order makes the set of files read before the budget runs out repeatable between
        // scans.
        foreach (LibraryFileEntry entry in listing
            .Where(entry => entry.Path.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            .OrderBy(entry => entry.Path, StringComparer.Ordinal))
        {
            LibraryFileEntry? catalog = all.GetValueOrDefault(LibraryFamilyFile.CatalogPathFor(entry.Path));
            // The stamp covers the catalog too, so editing only the .txt invalidates the cached
            // entry.
            LibraryFileStamp stamp = LibraryFileStamp.Of(entry, catalog);
            // Cache hits are tested before the placeholder check, so a cached entry is kept even
            // if the file is now a placeholder.
            if (cached.TryGetValue(entry.Path, out LibraryRootScanCachedFile? hit) && hit.Stamp == stamp)
            {
                Kept.Add(hit);
            }
            else if (LibraryScanLimits.IsCloudPlaceholder(entry.Attributes)
                || catalog is not null && LibraryScanLimits.IsCloudPlaceholder(catalog.Attributes))
            {
                _placeholders++;
            }
            else
            {
                _misses++;
                // The budget runs from the start of the loop, including time spent on hits. Once
                // it is spent or the root is slow, the remaining misses are only counted.
                if (_slow || clock.Now - start > limits.RootReadBudget)
                {
                    _notReadYet++;
                    continue;
                }
                TimeSpan begin = clock.Now;
                Read(entry.Path, stamp, catalog);
                Probe(clock.Now - begin);
            }
        }
        // A slow root contributes nothing, not even its cache hits.
        if (_slow)
        {
            Kept.Clear();
            Uncached.Clear();
        }
    }

    /// <summary>
    /// A slow root reports every miss as unread; otherwise only the misses skipped after the cutoff
    /// count.
    /// </summary>
    public LibraryRootStatus Status(string library) =>
        LibraryRootStatus.Of(library, _slow, _slow ? _misses : _notReadYet, _placeholders,
            Kept.Count + Uncached.Count, MedianProbeRead()?.TotalSeconds);

    private void Probe(TimeSpan read)
    {
        if (!probing || _probeReads.Count >= limits.ProbeFileCount)
        {
            return;
        }
        _probeReads.Add(read);
        // The verdict is taken only when exactly ProbeFileCount reads are in. With a count of 3,
        // reads of 1s, 5s and 2s give a median of 2s.
        _slow = _probeReads.Count == limits.ProbeFileCount && MedianProbeRead() is { } median && median > limits.SlowMedianRead;
    }

    private TimeSpan? MedianProbeRead()
    {
        if (_probeReads.Count == 0)
        {
            return null;
        }
        List<TimeSpan> sorted = [.. _probeReads.OrderBy(read => read)];
        int middle = sorted.Count / 2;
        // An even count averages the middle pair: 1s, 2s, 4s and 6s give 3s.
        return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
    }

    private void Read(string path, LibraryFileStamp stamp, LibraryFileEntry? catalog)
    {
        try
        {
            // Counted before reading, so reads that throw are included.
            FilesRead++;
            (string readCatalog, string? catalogProblem) = ReadCatalog(catalog);
            LibraryFamilyRead read = LibraryFamilyFile.Read(root, path, readPartAtom(path), readCatalog);
            catalogProblem ??= read.CatalogProblem;
            // Only families whose catalog passed are cached; the rest return uncached and are read
            // again on the next scan.
            if (catalogProblem is null)
            {
                Kept.Add(new LibraryRootScanCachedFile(path, stamp, read.Family));
            }
            else
            {
                CatalogProblems.Add(LibraryFamilyFile.CatalogPathFor(path) + ": " + catalogProblem);
                Uncached.Add(read.Family);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or FormatException)
        {
            // Only these exception types skip a file; any other propagates out of Run.
            Skipped.Add(path + " (" + ex.Message + ")");
        }
    }

    // A refused catalog is no authority (documented cap, REQ-027): its text reads as absent, and the
    // refusal rides up. An oversized .txt is never loaded into memory.
    private static (string Text, string? Problem) ReadCatalog(LibraryFileEntry? catalog)
    {
        if (catalog is null)
        {
            return (null!, null);
        }
        // The cap is 16 MiB, or 16,777,216 bytes, checked from the listed length before any read.
        string? problem = LibraryFileLimits.OverLimit(catalog.Length, LibraryFileLimits.CatalogMaxBytes);
        return problem is null
            ? (File.ReadAllText(catalog.Path), null)
            : (null!, "the type catalog " + problem);
    }
}
