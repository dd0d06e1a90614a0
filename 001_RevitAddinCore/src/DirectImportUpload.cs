using System;

namespace RevitAddin.Core;

/// <summary>
/// Uploading an import straight to cloud storage.
/// </summary>
public static class DirectImportUpload
{
    private static readonly TimeSpan BaseRoundTrip = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan RoundTripPerMebibyte = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan LongestRoundTrip = TimeSpan.FromMinutes(60);
    private const long Mebibyte = 1048576L;

    /// <summary>
    /// The longest one round-trip may run, scaled to the size of the import so a large
    /// import is not cut off by a limit sized for a small one, and capped at one hour.
    /// </summary>
    public static TimeSpan RoundTripTimeout(long rawSizeBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(rawSizeBytes);

        // Rounds a partial mebibyte up, so 1 byte counts as 1 MiB and 0 bytes as 0. For example,
        // 1,048,577 bytes is 2 MiB, giving 120 s + 2 × 8 s = 136 s.
        long mebibytes = (rawSizeBytes + Mebibyte - 1L) / Mebibyte;
        // (60 min − 120 s) / 8 s = 435 MiB. Comparing the count against this limit before
        // multiplying means a very large size cannot overflow the TimeSpan. 434 MiB gives 3592 s;
        // 435 MiB or more gives the 60-minute cap.
        long scaledMebibytes = (long)((LongestRoundTrip - BaseRoundTrip) / RoundTripPerMebibyte);

        return mebibytes < scaledMebibytes
            ? BaseRoundTrip + RoundTripPerMebibyte * mebibytes
            : LongestRoundTrip;
    }

    /// <summary>
    /// Whether a new upload may start: not while one is still running, and not after the
    /// last one failed, in which case the attempt is forgotten and the failure is raised
    /// with a readable message.
    /// </summary>
    public static bool MayContinue(bool running, Exception? failure,
                                   Action stillUploading, Action forgetAttempt)
    {
        ArgumentNullException.ThrowIfNull(stillUploading);
        ArgumentNullException.ThrowIfNull(forgetAttempt);

        if (running) { stillUploading(); return false; }
        if (failure is not null)
        {
            forgetAttempt();
            // The attempt is forgotten before the throw, so the next call does not meet the same
            // failure again. The original exception stays as the inner exception.
            throw new InvalidOperationException(Describe(failure), failure);
        }
        return true;
    }

    /// <summary>
    /// A difference in network reach is the likeliest operational break in this
    /// channel, so it is named outright rather than buried in transport detail.
    /// </summary>
    public static string Describe(Exception failure)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // The unreachable error may be wrapped by other exceptions, so the whole inner chain is
        // searched.
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            if (current is not CloudStorageUnreachableException unreachable) continue;

            // An empty host is reported as the default storage host.
            string destination = string.IsNullOrEmpty(unreachable.Host)
                || string.Equals(unreachable.Host,
                    "storage.googleapis.com",
                    StringComparison.OrdinalIgnoreCase)
                ? "Google Cloud Storage (storage.googleapis.com)"
                : $"cloud storage ({unreachable.Host})";

            return $"Large imports upload directly to {destination}. Ask your IT team to allow it.";
        }

        return failure.Message;
    }
}
