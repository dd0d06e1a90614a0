namespace RevitAddin.Update;

/// <summary>
/// A manifest and every blob it names, keyed by its recorded SHA-256, mapped to where the
/// blob store holds it.
/// </summary>
/// <param name="ManifestSha256">SHA-256 of the manifest's exact stored bytes.</param>
/// <param name="Manifest">The manifest as stored in the blob store.</param>
/// <param name="BlobPathBySha256">Blob store path for each file, keyed by its recorded SHA-256.</param>
public sealed record VerifiedPayload(
    string ManifestSha256,
    PayloadManifest Manifest,
    IReadOnlyDictionary<string, string> BlobPathBySha256)
{
    internal static VerifiedPayload FromStore(
        PayloadStore store,
        string manifestSha256,
        PayloadManifest manifest)
    {
        // Ordinal keys, so digests that differ only in letter case stay separate entries.
        var paths = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var file in manifest.Files)
        {
            // Indexer rather than Add, so files sharing a digest collapse into one entry instead
            // of throwing.
            paths[file.Sha256] = store.BlobPath(file.Sha256);
        }

        return new VerifiedPayload(manifestSha256, manifest, paths);
    }
}
