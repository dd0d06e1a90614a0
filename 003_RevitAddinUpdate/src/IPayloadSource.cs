namespace RevitAddin.Update;

/// <summary>Where the manifest, its signature and the blobs it names are fetched from.</summary>
public interface IPayloadSource
{
    /// <summary>Fetches the manifest's bytes.</summary>
    Task<byte[]> GetManifestAsync(CancellationToken ct);

    /// <summary>Fetches the manifest signature's bytes.</summary>
    Task<byte[]> GetSignatureAsync(CancellationToken ct);

    /// <summary>Fetches the blob with the given SHA-256.</summary>
    Task<byte[]> GetBlobAsync(string sha256, CancellationToken ct);
}
