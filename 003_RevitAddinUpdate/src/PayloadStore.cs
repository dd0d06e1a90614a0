using System.Globalization;
using System.Text;

namespace RevitAddin.Update;

/// <summary>
/// The per-machine cache of inert payload bytes: a blob directory keyed by sha, a
/// manifests directory keyed by manifest sha, and a per-target pointer to the manifest
/// a service last named active. This class moves bytes and records pointers; deciding
/// which sha is "newest" is the fold's job, and staying byte-correct is the verifier's
/// and the loader's.
///
/// Every write is atomic: to a unique temp file in the target's own directory (so the
/// final move is a same-volume rename, not a cross-volume copy), then moved over the
/// target. A process killed mid-write leaves the previous file intact or no file at
/// all — never a torn pointer, which the loader would read as a sha and dereference.
/// </summary>
public sealed class PayloadStore
{
    private const string ManifestExtension = ".json";
    private const string SignatureExtension = ".json.sig";
    private const string BlobExtension = ".dll";

    // Temp files carry a unique name per attempt, so a leaked temp can never shadow
    // a real name, and collection skips them.
    private const string TempSuffix = ".tmp";

    // Reads and replaces that race another writer or a transient holder (antivirus,
    // indexing, cloud sync) share this retry budget.
    private const int MaxReplaceRetryAttempts = 50;

    /// <summary>
    /// Inclusive bounds on the Revit year accepted in a pointer name. Other years throw instead of
    /// naming a pointer file.
    /// </summary>
    private const int MinRevitYear = 2024;
    private const int MaxRevitYear = 2099;

    private readonly string _root;
    private readonly string _blobsDirectory;
    private readonly string _manifestsDirectory;
    private readonly string _quarantineDirectory;
    private readonly string _securityFloorsDirectory;

    public PayloadStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = root;
        _blobsDirectory = Path.Combine(root, "blobs");
        _manifestsDirectory = Path.Combine(root, "manifests");
        _quarantineDirectory = Path.Combine(root, "quarantine");
        _securityFloorsDirectory = Path.Combine(root, "security-floors");
    }

    /// <summary>The per-user payload root under local application data.</summary>
    public static string DefaultRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FennoRa",
        "revit-addin",
        "payloads");

    /// <summary>The highest security floor recorded in the floors directory; zero when
    /// none is recorded.</summary>
    public long SecurityFloor
    {
        get
        {
            // Zero when the floors directory is missing or holds no numeric name.
            var highest = 0L;
            foreach (var name in FileNamesIn(_securityFloorsDirectory))
            {
                // NumberStyles.None rejects signs, spaces and other non-digit names, so temp or
                // stray files are ignored. For example, markers 3, 7 and x give 7.
                if (long.TryParse(
                        name,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var floor) &&
                    floor > highest)
                {
                    highest = floor;
                }
            }
            return highest;
        }
    }

    /// <summary>Where a sha's bytes live (or would).</summary>
    public string BlobPath(string sha256) =>
        Path.Combine(_blobsDirectory, BlobFileName(RequireSha256(sha256, nameof(sha256))));

    /// <summary>One blob's on-disk file name.</summary>
    private static string BlobFileName(string sha256) => sha256 + BlobExtension;

    /// <summary>
    /// Opens a blob for reading (share-read at open); null when absent.
    /// A FileStream open, never a File.Exists/Open pair.
    /// </summary>
    public Stream? OpenBlob(string sha256)
    {
        // A malformed sha throws ArgumentException here rather than reading as absent.
        var path = BlobPath(sha256);
        try
        {
            return OpenSharedRead(path);
        }
        // DirectoryNotFoundException covers a deleted root/blobs directory.
        catch (Exception exception)
            when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a held blob's verified bytes under its sha.
    /// </summary>
    /// <remarks>
    /// Hash-first: an intact blob already at the name satisfies the caller, so the same
    /// bytes are not copied again. Any other occupant is replaced atomically.
    /// </remarks>
    public void WriteBlob(string sha256, byte[] bytes)
    {
        var expected = RequireSha256(sha256, nameof(sha256));
        ArgumentNullException.ThrowIfNull(bytes);

        // A caller bug, unlike the store churn below: bytes handed in under a sha they
        // do not hash to would defeat the hash-first repair check on every later read.
        var actual = PayloadVerifier.Sha256Hex(bytes);
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Blob bytes hash to {actual}, not the name {expected} they were about to be written under.");
        }

        var path = BlobPath(expected);
        // Throws when a blob is present but unreadable, so a held blob is not overwritten as if
        // missing.
        var existing = HashExistingBlob(path);
        if (string.Equals(existing, expected, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            // Reached for a missing blob or one whose bytes no longer hash to its name.
            AtomicWrite(path, bytes);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"Blob {expected} on disk hashes to {existing ?? "(unreadable)"} instead, and could not " +
                "be repaired — another process likely still has the bad blob open without FileShare.Delete: " +
                exception.Message,
                exception);
        }
    }

    public void DeleteBlob(string sha256)
    {
        var path = BlobPath(sha256);
        try
        {
            // File.Delete is silent for a missing file. Only a missing directory throws.
            File.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
            // Swept already — its payload root, hence its blobs directory, is gone.
        }
    }

    // Null when no blob is at the path; a blob that is present but cannot be read
    // fails loudly instead of passing as absent.
    private static string? HashExistingBlob(string path)
    {
        try
        {
            // Disposed before returning, so the hash pass does not keep the blob open while it is
            // replaced.
            using var stream = OpenSharedRead(path);
            return PayloadVerifier.Sha256Hex(stream);
        }
        catch (Exception exception)
            when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"Blob '{path}' is on disk but could not be read to verify it — another process holds " +
                $"it without FileShare.Read: {exception.Message}",
                exception);
        }
    }

    public void SaveManifest(string manifestSha256, byte[] manifest, byte[] signature)
    {
        RequireSha256(manifestSha256, nameof(manifestSha256));
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(signature);

        // Bytes first, signature last — a loader that finds the signature can count on
        // the manifest already being complete.
        WriteIfChanged(ManifestPath(manifestSha256), manifest);
        WriteIfChanged(SignaturePath(manifestSha256), signature);
    }

    private static void WriteIfChanged(string target, byte[] bytes)
    {
        // A byte-identical committed file is not rewritten; missing or differing
        // bytes still write.
        var existing = ReadAllBytesOrNull(target);
        if (existing is not null && existing.AsSpan().SequenceEqual(bytes))
        {
            return;
        }

        AtomicWrite(target, bytes);
    }

    /// <summary>
    /// The exact bytes (manifest, signature) for a manifest sha, or null if uncached.
    /// Bytes only — the session presents these same bytes and so owns decoding them.
    /// </summary>
    public (byte[] Manifest, byte[] Signature)? ReadManifest(string manifestSha256)
    {
        var sha = RequireSha256(manifestSha256, nameof(manifestSha256));
        var manifest = ReadAllBytesOrNull(ManifestPath(sha));
        if (manifest is null)
        {
            return null;
        }

        // A missing signature is not absence of the manifest: the hit is returned with
        // empty bytes for the caller's verifier to refuse, rather than reading (by
        // design) as a cache miss to re-fetch and re-prune behind.
        return (manifest, ReadAllBytesOrNull(SignaturePath(sha)) ?? []);
    }

    /// <summary>The sha a service last named active for a target, or null if unset or unreadable.</summary>
    public string? ReadActive(LoaderTarget target)
    {
        // A missing pointer file goes through the same sha check as a malformed one.
        var raw = ReadTrimmedText(ActivePath(target)) ?? string.Empty;

        // A torn or corrupted pointer is treated as no pointer at all — falling back to
        // the bootstrap copy — rather than handed to the fold as if it were a sha.
        return LowercaseHex.IsSha256(raw) ? raw : null;
    }

    public void WriteActive(LoaderTarget target, string manifestSha256)
    {
        var path = ActivePath(target);
        // Target and sha are both validated before anything is written.
        var sha = RequireSha256(manifestSha256, nameof(manifestSha256));

        // The pointer holds exactly the 64 ASCII characters with no newline. Readers trim anyway.
        AtomicWrite(path, Encoding.ASCII.GetBytes(sha));

        // Removes the older pointer name that carried no Revit year.
        DeleteIfPresent(System.IO.Path.Combine(_root, "active-" + target.Tfm));
    }

    public void ClearActive(LoaderTarget target) =>
        DeleteIfPresent(ActivePath(target));

    /// <summary>
    /// Points the target at the running manifest when it is cached, or clears the
    /// pointer when it is absent.
    /// </summary>
    public bool PointActiveAtRunning(LoaderTarget target, string? runningManifestSha256)
    {
        if (runningManifestSha256 is not null)
        {
            // Only a cached manifest is pointed at. An uncached or null running sha clears the
            // pointer instead, and the return value reports which happened.
            if (ReadManifest(runningManifestSha256) is not null)
            {
                WriteActive(target, runningManifestSha256);
                return true;
            }
        }

        ClearActive(target);
        return false;
    }

    /// <summary>
    /// Ensures a security floor marker exists without deleting competing markers.
    /// Creation is enough: enumeration derives the maximum, so no putative current
    /// floor is overwritten by a racing smaller writer.
    /// </summary>
    public void RaiseSecurityFloor(long floor)
    {
        // For example, with floor 5 recorded, raising to 3 or 5 does nothing, and raising to 8
        // adds marker 8 beside 5.
        if (floor <= SecurityFloor)
        {
            return;
        }

        Directory.CreateDirectory(_securityFloorsDirectory);
        // Only the file name carries the floor, so the file stays empty. OpenOrCreate with wide
        // sharing lets concurrent raisers of the same floor both succeed.
        using var _ = new FileStream(
            Path.Combine(
                _securityFloorsDirectory,
                floor.ToString(CultureInfo.InvariantCulture)),
            FileMode.OpenOrCreate,
            FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    /// <summary>
    /// The marker's existence alone means quarantined. The reason text is never read here.
    /// </summary>
    public bool IsQuarantined(string manifestSha256) =>
        File.Exists(QuarantinePath(RequireSha256(manifestSha256, nameof(manifestSha256))));

    /// <summary>Marks a manifest as rejected; the marker holds the reason for field
    /// diagnosis. Atomic, like every write here.</summary>
    public void Quarantine(string manifestSha256, string reason)
    {
        var sha = RequireSha256(manifestSha256, nameof(manifestSha256));
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);

        AtomicWrite(QuarantinePath(sha), Encoding.UTF8.GetBytes(reason));
    }

    /// <summary>
    /// Deletes every blob and cached manifest not named by an active pointer or by
    /// <paramref name="runningManifestSha256"/>. Held files are skipped, not failed — the
    /// next pass retries. A blob shared with a retained manifest is never deleted.
    /// Returns the number of files deleted.
    /// </summary>
    public int CollectGarbage(string? runningManifestSha256)
    {
        // Pointers are re-read on every pass, and a malformed pointer keeps nothing.
        var keptManifests = CollectActivePointers();
        if (runningManifestSha256 is not null)
        {
            // A malformed running sha throws before anything is deleted.
            keptManifests.Add(RequireSha256(runningManifestSha256, nameof(runningManifestSha256)));
        }

        var keptBlobs = new HashSet<string>(StringComparer.Ordinal);
        foreach (var manifestSha in keptManifests)
        {
            CollectManifestBlobs(manifestSha, keptBlobs);
        }

        // Blobs are kept by full file name (sha plus .dll), and manifest files by the sha taken
        // from their name.
        return DeleteExcept(_blobsDirectory, name => keptBlobs.Contains(name)) +
               DeleteExcept(_manifestsDirectory, name => keptManifests.Contains(ManifestShaFromFileName(name)));
    }

    // One manifest's blobs, or nothing. Bad bytes keep nothing: an unreadable
    // manifest references no blob.
    private void CollectManifestBlobs(string manifestSha, HashSet<string> keptBlobs)
    {
        var bytes = ReadManifest(manifestSha);
        if (bytes is null)
        {
            return;
        }

        PayloadManifest manifest;
        try
        {
            // Only FormatException counts as unreadable. Any other parse exception escapes and
            // ends the pass before any file is deleted.
            manifest = PayloadManifest.Parse(Encoding.UTF8.GetString(bytes.Value.Manifest));
        }
        // An unreadable manifest references no blob; sweep whatever does.
        catch (FormatException)
        {
            return;
        }

        foreach (var file in manifest.Files)
        {
            keptBlobs.Add(BlobFileName(file.Sha256));
        }
    }

    private HashSet<string> CollectActivePointers()
    {
        var pointers = new HashSet<string>(StringComparer.Ordinal);
        if (!Directory.Exists(_root))
        {
            return pointers;
        }

        // The pattern also matches pointer names without a Revit year, so their manifests are kept
        // until WriteActive removes those names.
        foreach (var path in Directory.EnumerateFiles(_root, "active-*"))
        {
            var sha = ReadTrimmedText(path);
            if (LowercaseHex.IsSha256(sha))
            {
                pointers.Add(sha);
            }
        }

        return pointers;
    }

    private static int DeleteExcept(string directory, Func<string, bool> keep)
    {
        if (!Directory.Exists(directory))
        {
            return 0;
        }

        var reclaimed = 0;
        foreach (var path in Directory.EnumerateFiles(directory))
        {
            var name = Path.GetFileName(path);
            // Temp files are skipped whatever the keep rule says, so a temp still being written is
            // not swept out from under its move.
            if (name.EndsWith(TempSuffix, StringComparison.Ordinal) || keep(name))
            {
                continue;
            }

            try
            {
                File.Delete(path);
                reclaimed++;
            }
            // A loader holds blobs while running: held (IOException) or ACL-denied
            // (UnauthorizedAccessException) reads as in use, and the next pass retries.
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return reclaimed;
    }

    /// <summary>
    /// The manifest sha a manifests-directory file belongs to — its own name for a
    /// manifest, or the name before the suffix for a signature — so the sweep keeps a
    /// signature exactly when it keeps its manifest, and never the other way around.
    /// </summary>
    private static string ManifestShaFromFileName(string fileName)
    {
        if (fileName.EndsWith(SignatureExtension, StringComparison.Ordinal))
        {
            // For example, a file named with the sha plus .json.sig maps to that sha.
            return fileName[..^SignatureExtension.Length];
        }

        if (fileName.EndsWith(ManifestExtension, StringComparison.Ordinal))
        {
            return fileName[..^ManifestExtension.Length];
        }

        // Unrecognized shapes are orphans of a failed write and map to nothing, so
        // every pass removes them.
        return string.Empty;
    }

    private static void AtomicWrite(string target, byte[] bytes)
    {
        var directory = Path.GetDirectoryName(target)
            ?? throw new ArgumentException($"'{target}' has no parent directory.", nameof(target));
        // Lets the first write into a fresh or swept root succeed.
        Directory.CreateDirectory(directory);

        // The GUID keeps concurrent writers of one target from sharing a temp file.
        var tmp = Path.Combine(
            directory,
            $"{Path.GetFileName(target)}.{Guid.NewGuid():N}{TempSuffix}");
        try
        {
            File.WriteAllBytes(tmp, bytes);

            // A move with overwrite replaces an existing target in one rename and
            // creates it on first use.
            RetryWhileAnotherWriterReplaces(() => File.Move(tmp, target, overwrite: true));
        }
        finally
        {
            // Normally a no-op, since the move consumed tmp; matters only when the
            // write or the move itself failed.
            File.Delete(tmp);
        }
    }

    // One retry loop shared by every call that races another writer for a file,
    // bounded by MaxReplaceRetryAttempts with a short randomized pause between tries.
    // A genuine absence is not retried.
    private static T RetryWhileAnotherWriterReplaces<T>(Func<T> operation)
    {
        // With MaxReplaceRetryAttempts at 50, the 50th failure propagates unchanged to the caller.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return operation();
            }
            catch (Exception exception)
                when (attempt < MaxReplaceRetryAttempts && IsAnotherWritersReplace(exception))
            {
                    // Next(0, 2) yields a pause of 0 or 1 ms.
                    Thread.Sleep(Random.Shared.Next(0, 2));
            }
        }
    }

    private static void RetryWhileAnotherWriterReplaces(Action operation) =>
            RetryWhileAnotherWriterReplaces<bool>(() =>
            {
                    // Adapts an Action to the Func overload; the returned value is discarded.
                    operation();
                    return true;
            });

    /// <summary>
    /// Whether an exception is of the kind the store's fail-soft contracts cite.
    /// </summary>
    internal static bool IsStoreFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException;

    /// <summary>
    /// Another writer holding or actively replacing the file: any access denial or
    /// IO failure other than a missing file or directory, which would only fail the
    /// same way again.
    /// </summary>
    private static bool IsAnotherWritersReplace(Exception exception) =>
        exception is UnauthorizedAccessException ||
        (exception is IOException &&
         exception is not (FileNotFoundException or DirectoryNotFoundException));

    private static FileStream OpenSharedRead(string path) =>
        RetryWhileAnotherWriterReplaces<FileStream>(() =>
            new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));

    private static byte[]? ReadAllBytesOrNull(string path)
    {
        try
        {
            // A missing file is not retried and becomes null here. Exhausted retries let the last
            // IOException escape unwrapped.
            return RetryWhileAnotherWriterReplaces<byte[]>(() => File.ReadAllBytes(path));
        }
        catch (Exception exception)
            when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    private static string? ReadTrimmedText(string path)
    {
        try
        {
            // Trim tolerates surrounding whitespace or a trailing newline in a pointer file.
            return RetryWhileAnotherWriterReplaces<string>(() => File.ReadAllText(path)).Trim();
        }
        catch (Exception exception)
            when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // Exhausted retries are rewrapped as an IOException that names the path.
            throw new IOException(
                $"'{path}' could not be read after {MaxReplaceRetryAttempts} attempts — another " +
                $"process appears to hold it open: {exception.Message}",
                exception);
        }
    }

    private static IEnumerable<string> FileNamesIn(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }

        return Directory.EnumerateFiles(directory).Select(path => Path.GetFileName(path));
    }

    private string ManifestPath(string sha) =>
        Path.Combine(_manifestsDirectory, sha + ManifestExtension);

    private string SignaturePath(string sha) =>
        Path.Combine(_manifestsDirectory, sha + SignatureExtension);

    private string ActivePath(LoaderTarget target)
    {
        var tfm = RequireTfm(target.Tfm, nameof(target));
        // Every pointer name takes the form active-TFM-YEAR, e.g. a target with year 2026 ends in
        // -2026.
        if (target.RevitYear < MinRevitYear || target.RevitYear > MaxRevitYear)
        {
            throw new ArgumentException(
                $"{target.RevitYear} is not a Revit year between {MinRevitYear} and {MaxRevitYear}.",
                nameof(target));
        }

        return Path.Combine(
            _root,
            "active-" + tfm + "-" + target.RevitYear.ToString(CultureInfo.InvariantCulture));
    }

    private static void DeleteIfPresent(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    private string QuarantinePath(string sha) =>
        Path.Combine(_quarantineDirectory, sha);

    private static string RequireSha256(string sha256, string paramName)
    {
        if (!LowercaseHex.IsSha256(sha256))
        {
            throw new ArgumentException(
                $"'{sha256}' must be exactly 64 lowercase hexadecimal characters.",
                paramName);
        }

        return sha256;
    }

    private static string RequireTfm(string? tfm, string paramName)
    {
        // The framework must be one that some Revit year maps to, so arbitrary strings cannot
        // shape pointer file names.
        if (tfm is null ||
            !PayloadManifest.TfmByRevitYear.Values.Contains(tfm, StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "'" + tfm + "' is not a target framework any Revit year in this contract runs.",
                paramName);
        }

        return tfm;
    }
}
