using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace RevitAddin.Core;

/// <summary>
/// Reads every family part under a Library root, reusing the readings kept in a per-root
/// cache file for parts whose stamps have not changed. A root whose folder cannot be listed
/// in time is reported as offline rather than as empty, and the cache is only rewritten
/// when the readings it holds have changed.
/// </summary>
public static class LibraryRootScan
{
    private const int CacheVersion = 4;

    private static readonly JsonSerializerOptions CacheJson = new()
    {
        WriteIndented = false,
    };

    public static string DefaultCacheFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FennoRa", "revit-addin", "family-library-index");

    /// <summary>
    /// The file that holds past readings for one root, on disk. The name is the hash of the
    /// folder, not its contents, so a file can never decide which root the other one holds.
    /// </summary>
    public static string CacheFileFor(string cacheFolder, string root)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(root));
        // Only the first 16 hex characters (64 of the 256 hash bits) name the file. A name clash
        // between two roots is caught by the Root check in ReadCache.
        return Path.Combine(cacheFolder, Convert.ToHexString(bytes).ToLowerInvariant()[..16] + ".json");
    }

    public static LibraryRootScanResult Scan(
        string root, string cacheFolder, Func<string, string?> readPartAtom,
        LibraryScanLimits? limits = null, LibraryDisk? disk = null)
    {
        limits ??= LibraryScanLimits.Default;
        disk ??= LibraryDisk.Real;
        var rootName = LibraryRoot.DisplayNameOf(root, null);
        var (entries, folderProblem) = ListWithin(root, disk, limits.FolderListTimeout);
        if (entries is null)
        {
            // The folder said nothing, so this root's cache is not used: a card that keeps
            // naming the families it last saw on a drive that has gone offline is a lie, and
            // the next start reads the folder again anyway.
            return new LibraryRootScanResult(
                Array.Empty<LibraryFamily>(), Array.Empty<string>(), Array.Empty<string>(),
                null, 0, LibraryRootStatus.OfflineLibrary(rootName), folderProblem);
        }

        var cacheFile = CacheFileFor(cacheFolder, root);
        var (cached, cacheProblem) = ReadCache(cacheFile, root);
        var pass = new LibraryRootReadPass(root, readPartAtom, limits, disk.Clock, cached.Count == 0);
        pass.Run(entries, cached);

        var kept = pass.Kept;
        // A reused reading is the very object taken from the cache, so reference identity tells
        // kept readings from fresh ones. Any new or re-read part, any dropped part or an unusable
        // cache file causes a rewrite.
        var writeProblem = (cacheProblem is not null || kept.Count != cached.Count ||
            kept.Any(file => !(cached.TryGetValue(file.Path, out var old) && ReferenceEquals(old, file))))
                ? WriteCache(cacheFile, root, kept)
                : null;
        // Uncached families appear in the result but are never written to the cache file.
        var families = kept.Select(file => file.Family).Concat(pass.Uncached)
            .OrderBy(family => family.Path, StringComparer.Ordinal).ToList();
        return new LibraryRootScanResult(
            families, pass.Skipped, pass.CatalogProblems, cacheProblem ?? writeProblem,
            pass.FilesRead, pass.Status(rootName), null);
    }

    /// <summary>
    /// Listing a folder behind a network drive can block for as long as its server does not
    /// answer, so the listing runs under a deadline instead of blocking its caller. A listing
    /// that does not answer in time is reported as offline; a folder that does not exist
    /// raises, and the caller names why.
    /// </summary>
    /// <exception cref="DirectoryNotFoundException"/>
    private static (IReadOnlyList<LibraryFileEntry>? Entries, string? Problem) ListWithin(
        string root, LibraryDisk disk, TimeSpan timeout)
    {
        var task = Task.Run(() => disk.ListFiles(root));
        try
        {
            // A listing that faults before the deadline raises AggregateException here, which the
            // catches below sort.
            if (task.Wait(timeout))
            {
                return (task.Result, null);
            }

            // The listing is still blocked on the share; its eventual answer is dropped, so
            // the exception it may raise is observed and ignored rather than left unobserved.
            task.ContinueWith(abandoned => abandoned.Exception, TaskContinuationOptions.OnlyOnFaulted);
            // With "0.#", 2.5 seconds shows as "2.5" and 10 seconds as "10".
            return (null, $"{root} did not answer within {timeout.TotalSeconds:0.#} seconds");
        }
        catch (AggregateException error) when (error.InnerException is DirectoryNotFoundException missing)
        {
            // Rethrows the inner DirectoryNotFoundException with its own stack trace, so it leaves
            // Scan unwrapped.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(missing).Throw();
            // Never reached; it satisfies the compiler that the catch block does not fall through.
            throw;
        }
        catch (AggregateException error) when (error.InnerException is not null)
        {
            // Every other listing failure leaves entries null, so the root is reported as offline
            // with this reason.
            return (null, $"{root} could not be listed ({error.InnerException.Message})");
        }
    }

    private static (Dictionary<string, LibraryRootScanCachedFile> Cached, string? Problem) ReadCache(string cacheFile, string root)
    {
        // Ordinal keys treat paths differing only in case as different parts, matching the ordinal
        // sort of families.
        var cached = new Dictionary<string, LibraryRootScanCachedFile>(StringComparer.Ordinal);
        if (!File.Exists(cacheFile))
        {
            return (cached, null);
        }

        try
        {
            var cache = JsonSerializer.Deserialize<LibraryRootScanCache>(File.ReadAllText(cacheFile), CacheJson);
            // A null document gives a null Version, which differs from CacheVersion, so Root is
            // never read on null.
            if (cache?.Version != CacheVersion || cache.Root != root)
            {
                // A version bump means the cached decode of the same bytes may have changed,
                // so the whole root is read again instead of merged (reading is the safe side).
                return (cached, cacheFile + " is from another version or folder; re-reading " + root);
            }

            foreach (var file in cache.Files)
            {
                // With duplicate paths in the file, the later entry wins.
                cached[file.Path] = file;
            }

            return (cached, null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // A fresh dictionary, so a failed read never hands back partial readings.
            return (new Dictionary<string, LibraryRootScanCachedFile>(StringComparer.Ordinal),
                cacheFile + " could not be read (" + error.Message + "); re-reading " + root);
        }
    }

    /// <summary>
    /// Written through a whole-file replace, so a process that dies mid-write does not leave
    /// a half-file that a later start reads as stamps.
    /// </summary>
    private static string? WriteCache(string cacheFile, string root, List<LibraryRootScanCachedFile> files)
    {
        try
        {
            LibraryFileWrite.ReplaceAllText(cacheFile,
                JsonSerializer.Serialize(new LibraryRootScanCache(CacheVersion, root, files), CacheJson));
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return cacheFile + " could not be written (" + error.Message + "); the next start re-reads " + root;
        }
    }
}
