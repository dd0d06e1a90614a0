using System.Security.Cryptography;

namespace RevitAddin.Update;

/// <summary>
/// The result of verifying a manifest against the bytes the cache holds for it: verified, a file whose bytes hash to
/// another sha, or blobs that were not there. Names the first file that failed and lists every missing blob.
/// </summary>
public sealed record PayloadVerification(
    PayloadVerificationStatus Status,
    IReadOnlyList<string> MissingShas)
{
    /// <summary>The file a <see cref="PayloadVerificationStatus.Mismatch"/> or missing blob names.</summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>The sha the manifest claims for that file.</summary>
    public string ExpectedSha256 { get; init; } = string.Empty;

    /// <summary>The sha the file's bytes actually hash to - only for a mismatch.</summary>
    public string ActualSha256 { get; init; } = string.Empty;

    /// <summary>True only when every file's bytes hashed to the sha the manifest claims.</summary>
    public bool IsVerified => Status == PayloadVerificationStatus.Verified;

    /// <summary>
    /// Describes only the first failing file. For MissingBlob the count covers every distinct
    /// missing sha: two files sharing one absent blob plus one other absent blob give "(2 blob(s)
    /// to fetch)".
    /// </summary>
    public string Reason => Status switch
    {
        PayloadVerificationStatus.Verified => "Payload verified: every file matches the manifest.",
        PayloadVerificationStatus.Mismatch =>
            $"Payload file '{Path}' should hash to {ExpectedSha256} but its bytes hash to {ActualSha256}.",
        _ =>
            $"Payload file '{Path}' is missing its blob {ExpectedSha256} " +
            $"({MissingShas.Count} blob(s) to fetch).",
    };
}

/// <summary>
/// Checks a payload's manifest against the blob bytes a reader supplies for each file's sha.
/// </summary>
public static class PayloadVerifier
{
    /// <summary>
    /// Hashes every file's bytes as a stream and collects the shas whose blob the reader could not supply. Walks every
    /// file rather than stopping at the first failure, so the missing list is complete. The first failure is the one
    /// reported, except that a mismatch takes precedence over a missing blob.
    /// </summary>
    public static PayloadVerification Verify(
        PayloadManifest manifest,
        Func<string, System.IO.Stream?> readBlob)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(readBlob);

        var missing = new List<string>();
        // Several files may share a sha, and this keeps each missing sha listed only once.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        var status = PayloadVerificationStatus.Verified;
        var firstFile = string.Empty;
        var firstExpected = string.Empty;
        var firstActual = string.Empty;

        foreach (var file in manifest.Files)
        {
            // The stream is disposed at the end of each iteration, so only one blob is open at a
            // time. A null stream is skipped by the using.
            using var blob = readBlob(file.Sha256);
            if (blob is null)
            {
                if (seen.Add(file.Sha256))
                {
                    missing.Add(file.Sha256);
                }

                // A missing blob is recorded as the failure only while nothing has failed yet, so
                // it never replaces an earlier mismatch or missing blob.
                if (status == PayloadVerificationStatus.Verified)
                {
                    status = PayloadVerificationStatus.MissingBlob;
                    firstFile = file.Path;
                    firstExpected = file.Sha256;
                }

                continue;
            }

            var actual = Sha256Hex(blob);
            // The comparison is ordinal against lowercase output, so a manifest sha must be
            // lowercase hex to match. The status guard lets a mismatch replace an earlier missing
            // blob but not an earlier mismatch.
            if (!string.Equals(actual, file.Sha256, StringComparison.Ordinal) &&
                status != PayloadVerificationStatus.Mismatch)
            {
                status = PayloadVerificationStatus.Mismatch;
                firstFile = file.Path;
                firstExpected = file.Sha256;
                firstActual = actual;
            }
        }

        return new PayloadVerification(status, missing)
        {
            Path = firstFile,
            ExpectedSha256 = firstExpected,
            ActualSha256 = firstActual,
        };
    }

    /// <summary>Lowercase hex SHA-256 of the stream's bytes.</summary>
    public static string Sha256Hex(System.IO.Stream blob)
    {
        ArgumentNullException.ThrowIfNull(blob);

        // ToHexString gives uppercase. The 32-byte hash becomes 64 lowercase hex characters to
        // compare with manifest shas.
        return Convert.ToHexString(SHA256.HashData(blob)).ToLowerInvariant();
    }

    /// <summary>Convenience for callers already holding the bytes; streams through <see cref="Sha256Hex(System.IO.Stream)"/>.</summary>
    public static string Sha256Hex(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        using var stream = new System.IO.MemoryStream(bytes, writable: false);
        return Sha256Hex(stream);
    }
}
