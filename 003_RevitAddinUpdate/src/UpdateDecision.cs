#nullable enable


namespace RevitAddin.Update;

/// <summary>
/// What to do about the payload the server currently serves, given what is already running.
///
/// This is a pure function. It takes the running payload's hash, the served manifest and hash,
/// and the loader's own configuration flags; it returns an <see cref="UpdateDecision"/>.
///
/// <para>It never downloads, never writes a byte, never logs. Keeping the decision pure makes it
/// unit-testable without a Revit, a network, or a live swap.</para>
/// </summary>
public sealed record UpdateDecision(UpdateAction Action, string Reason)
{
    /// <summary>
    /// Blobs to fetch, in manifest order.
    /// Empty unless <see cref="Action"/> is <see cref="UpdateAction.Download"/>.
    /// </summary>
    public IReadOnlyList<string> ShasToDownload { get; init; } = Array.Empty<string>();

    /// <summary>
    /// <see langword="true"/> when the swap must wait for a Revit restart, which is the case when
    /// live swap is turned off. Only meaningful when <see cref="Action"/> is
    /// <see cref="UpdateAction.Download"/>.
    /// </summary>
    public bool ApplyAtNextStart { get; init; }

    /// <summary>
    /// The <c>loaderApiVersion</c> the served manifest needs — filled for
    /// <see cref="UpdateAction.BlockedLoaderTooOld"/> so the caller can say which loader version to
    /// roll out. Left at its default for every other outcome.
    /// </summary>
    public LoaderApiVersion RequiredLoaderApiVersion { get; init; }

    /// <summary>
    /// The loader's own API version — <see cref="RequiredLoaderApiVersion"/>'s counterpart, filled
    /// for the same outcome.
    /// </summary>
    public LoaderApiVersion AvailableLoaderApiVersion { get; init; }

    /// <summary>
    /// Set only for <see cref="UpdateAction.BlockedBelowSecurityFloor"/> — the highest floor seen,
    /// which the refused manifest is below.
    /// </summary>
    public long SecurityFloor { get; init; }

    /// <summary>
    /// Decides what <paramref name="servedPayloadHash"/>/<paramref name="servedManifest"/> mean for
    /// the payload already running.
    ///
    /// <para><paramref name="runningPayloadHash"/> is <see langword="null"/> when no running payload
    /// is known. Any acceptable served payload may then be downloaded, whatever its hash.</para>
    /// </summary>
    public static UpdateDecision Decide(
        string? runningPayloadHash,
        string? servedPayloadHash,
        PayloadManifest? servedManifest,
        LoaderApiVersion loaderApiVersion,
        LoaderTarget loader,
        long highestSecurityFloorSeen,
        AddinUpdateFlags flags,
        PayloadVerification? verification = null)
    {
        // The server serves no payload: stay quiet and keep what is running.
        if (string.IsNullOrWhiteSpace(servedPayloadHash) || servedManifest is null)
        {
            // The running hash is not looked at here, so this holds even when no running payload
            // is known.
            return new UpdateDecision(UpdateAction.UpToDate,
                "The server serves no payload; keeping the running one.");
        }

        // The running payload is exactly what the server serves. Checked before any
        // compatibility decision: a payload that is already running stays running.
        if (string.Equals(runningPayloadHash, servedPayloadHash, StringComparison.Ordinal))
        {
            // A null running hash never equals the non-blank served hash, so an unknown running
            // payload always goes on to the checks below.
            return new UpdateDecision(UpdateAction.UpToDate,
                $"Running payload {servedPayloadHash} is the one the server serves.");
        }

        // The label appears only in Reason texts and plays no part in any decision.
        var label = servedManifest.PayloadLabel;

        // This check runs after the hash match, so a loader with updates off still reports
        // UpToDate when it already runs the served payload. It also runs before any compatibility
        // check, so an incompatible payload is reported as skipped, not blocked.
        if (!flags.UpdatesEnabled)
        {
            return new UpdateDecision(UpdateAction.SkippedUpdatesDisabled,
                $"Updates are off ({"FENNORA_ADDIN_UPDATES"}); the server serves '{label}' " +
                $"({servedPayloadHash}), which differs from the running payload.");
        }

        // The comparison is strict, so a floor equal to the highest seen passes. With 5 seen, a
        // manifest with floor 5 is accepted and one with floor 4 is refused.
        if (servedManifest.SecurityFloor < highestSecurityFloorSeen)
        {
            return new UpdateDecision(UpdateAction.BlockedBelowSecurityFloor,
                $"Payload '{label}' has security floor {servedManifest.SecurityFloor}, below the highest " +
                $"floor seen ({highestSecurityFloorSeen}); refusing it.")
            {
                SecurityFloor = highestSecurityFloorSeen,
            };
        }

        // Ordinal comparison is case-sensitive, so TFM strings that differ only in case are
        // refused.
        if (!string.Equals(servedManifest.Tfm, loader.Tfm, StringComparison.Ordinal))
        {
            return new UpdateDecision(UpdateAction.BlockedWrongTfm,
                $"Payload '{label}' targets {servedManifest.Tfm}. This loader was built for {loader.Tfm}.");
        }

        // A manifest with an empty RevitYears list is refused by every loader.
        if (!servedManifest.RevitYears.Contains(loader.RevitYear))
        {
            return new UpdateDecision(UpdateAction.BlockedWrongRevitYear,
                $"Payload '{label}' is signed for Revit {string.Join(", ", servedManifest.RevitYears)}, this " +
                $"loader runs in Revit {loader.RevitYear}; refusing it.");
        }

        // The loader's own API version must be able to run what the manifest requires.
        if (!loaderApiVersion.CanRun(servedManifest.MinLoaderApiVersion))
        {
            return new UpdateDecision(UpdateAction.BlockedLoaderTooOld,
                $"Payload '{label}' needs loader API version {servedManifest.MinLoaderApiVersion}, " +
                $"this loader is {loaderApiVersion}; refusing it.")
            {
                RequiredLoaderApiVersion = servedManifest.MinLoaderApiVersion,
                AvailableLoaderApiVersion = loaderApiVersion,
            };
        }

        // Every assembly the manifest lists must sit directly under the payload root, since only
        // DLLs at the root are loaded. Such a payload is refused before download.
        var misplaced = PayloadLoadContext.AssembliesBelowRoot(servedManifest);
        // A null result is treated the same as an empty list: nothing is misplaced.
        if (misplaced is not null && misplaced.Count > 0)
        {
            return new UpdateDecision(UpdateAction.BlockedAssemblyBelowRoot,
                $"Payload '{label}' lists {string.Join(", ", misplaced)} below the payload root; this loader " +
                "loads only DLLs at the root, so it would ship code that never runs; refusing it.");
        }

        // A mismatch means a blob's bytes do not hash to its own name, so it is an invariant breach
        // rather than a refusal.
        if (verification is not null && verification.Status is PayloadVerificationStatus.Mismatch)
        {
            // This throws instead of returning a decision, and only after every refusal above has
            // passed. A payload that would be refused anyway gets its refusal even when its
            // verification reports a mismatch.
            throw new InvalidOperationException(
                verification.Reason +
                " Discard that blob and verify again before deciding — a blob whose bytes do not " +
                "hash to its own name is never applied.");
        }

        // The caller's verification names the needs; without one, every distinct file is needed.
        var needed = verification?.MissingShas ?? DistinctShas(servedManifest);

        // With live swap off, the download waits for the next Revit start.
        var shouldApplyAtNextStart = !flags.LiveSwapEnabled;
        // Used only in the Reason text. ApplyAtNextStart carries the flag itself.
        var how = shouldApplyAtNextStart ? "at the next Revit start" : "in this session";

        return new UpdateDecision(UpdateAction.Download,
            $"Payload '{label}' ({servedPayloadHash}) differs from the running one; {needed.Count} blob(s) to fetch, applying {how}.")
        {
            ShasToDownload = needed,
            ApplyAtNextStart = shouldApplyAtNextStart,
        };
    }

    /// <summary>
    /// Every distinct file sha in manifest order — for the caller that has no
    /// <see cref="PayloadVerification"/> to name the missing blobs.
    /// </summary>
    private static IReadOnlyList<string> DistinctShas(PayloadManifest manifest)
    {
        // The list keeps the first-seen order and the set drops repeats. Files with shas a, b, a
        // give [a, b].
        var distinct = new List<string>();
        // Ordinal, so two shas that differ only in letter case count as two blobs.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var file in manifest.Files)
        {
            if (seen.Add(file.Sha256))
            {
                distinct.Add(file.Sha256);
            }
        }

        return distinct;
    }
}
