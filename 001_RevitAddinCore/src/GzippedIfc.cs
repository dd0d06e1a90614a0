using System.Security.Cryptography;

namespace RevitAddin.Core;

/// <summary>
/// An IFC gzipped to disk plus its digests and sizes, taken once, so the same
/// bytes are not gzipped or hashed again.
/// </summary>
public sealed record GzippedIfc(string GzipPath, long GzipSize, string GzipSha256, string GzipCrc32c,
    string RawSha256, long RawSize)
{
    /// <summary>
    /// Writes gzipPath as it goes. The raw digest and size describe the uncompressed IFC, and the
    /// rest describe the gzip bytes as written.
    /// </summary>
    public static GzippedIfc Create(string ifcPath, string gzipPath)
    {
        var (gzipSha, gzipCrc, gzipSize) =
            GcsResumableUpload.GzipToFile(ifcPath, gzipPath, out var rawSha, out var rawSize);
        return new GzippedIfc(gzipPath, gzipSize, gzipSha, gzipCrc, rawSha, rawSize);
    }
}
