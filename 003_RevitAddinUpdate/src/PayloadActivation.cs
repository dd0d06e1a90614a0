using System;
using System.IO;
using System.Text;

namespace RevitAddin.Update;

/// <summary>
/// Chooses the payload a Revit process will run, re-verifying what was staged before it may
/// be used. Answers with the baseline when updates are off, there is no trust configuration,
/// nothing is staged, the pointer cannot be read, or the staged payload no longer verifies.
/// </summary>
public static class PayloadActivation
{
    /// <summary>
    /// Reads the active pointer and re-verifies what it points at; anything wrong yields the
    /// baseline. Store failures are caught by type, not "any exception": a programming error in
    /// this code must surface rather than silently activate the baseline.
    /// </summary>
    public static PayloadCandidate Choose(
        PayloadStore store,
        AddinUpdateTrust trust,
        LoaderTarget loader,
        LoaderApiVersion loaderApiVersion,
        AddinUpdateFlags flags,
        string baselineDirectory)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(loader.Tfm, nameof(loader));
        ArgumentException.ThrowIfNullOrWhiteSpace(baselineDirectory);

        // Checked before trust and before the store is read, so the active pointer is left as it
        // is.
        if (!flags.UpdatesEnabled)
        {
            // Off means the baseline, whatever is staged.
            return new PayloadCandidate.Baseline("updates are off", baselineDirectory);
        }

        // The pointer is not cleared here. Without keys nothing can be re-verified, and the staged
        // payload stays in place.
        if (trust is null)
        {
            return new PayloadCandidate.Baseline("no trust configuration in this install", baselineDirectory);
        }

        string sha;
        // Only store failures lead to the baseline; any other exception propagates out of Choose.
        try
        {
            sha = store.ReadActive(loader);
        }
        catch (Exception ex) when (PayloadStore.IsStoreFailure(ex))
        {
            // Fail toward something working: drop the pointer and say why.
            return Withdraw(store, loader, $"The active pointer for {loader}",
                $"it could not be read: {ex.Message}", baselineDirectory);
        }

        // A null pointer means nothing is staged for this loader.
        if (sha is not null)
        {
            return Reverify(store, trust, sha, loader, loaderApiVersion, flags, baselineDirectory);
        }

        return new PayloadCandidate.Baseline("nothing staged", baselineDirectory);
    }

    /// <summary>
    /// The refusals that do not need the addin's signing keys: quarantine, the update decision
    /// for this Revit's loader, and every blob digest. Returns <c>null</c> when the payload
    /// may run, otherwise the reason.
    /// </summary>
    internal static string RefuseIfNotRunnable(
        PayloadStore store,
        string sha,
        PayloadManifest manifest,
        LoaderTarget loader,
        LoaderApiVersion loaderApiVersion,
        AddinUpdateFlags flags)
    {
        try
        {
            // Checked first, before the update decision and the blob hashing.
            if (store.IsQuarantined(sha))
            {
                return "it is quarantined — it failed to start here before.";
            }

            var decision = UpdateDecision.Decide(
                runningPayloadHash: null, sha, manifest, loaderApiVersion, loader,
                store.SecurityFloor, flags, null);
            // Any action but Download is a refusal, and the decision's reason is passed on as the
            // refusal.
            if (decision.Action != UpdateAction.Download)
            {
                return decision.Reason;
            }

            // Every blob is opened from the store and checked against the manifest.
            var verification = PayloadVerifier.Verify(manifest, store.OpenBlob);
            return verification.IsVerified ? null : verification.Reason;
        }
        catch (Exception ex) when (PayloadStore.IsStoreFailure(ex))
        {
            return $"the store could not be read: {ex.Message}";
        }
    }

    /// <summary>The signed manifest, then the refusals, against a payload already in the store.
    /// A payload that fails either is withdrawn.</summary>
    private static PayloadCandidate Reverify(
        PayloadStore store,
        AddinUpdateTrust trust,
        string sha,
        LoaderTarget loader,
        LoaderApiVersion loaderApiVersion,
        AddinUpdateFlags flags,
        string baselineDirectory)
    {
        var what = $"Staged payload {sha}";
        // Signature first, then the digest check, then parsing, so nothing is parsed from bytes
        // that fail to verify.
        var manifest = ReadSignedManifest(store, trust, sha, out var manifestRefusal);
        if (manifest is null)
        {
            return Withdraw(store, loader, what, manifestRefusal, baselineDirectory);
        }

        var refusal = RefuseIfNotRunnable(store, sha, manifest, loader, loaderApiVersion, flags);
        if (refusal is not null)
        {
            return Withdraw(store, loader, what, refusal, baselineDirectory);
        }

        // "Re-verified": the staged manifest's signature is checked again at
        // every Revit start, not relied on from the store that wrote it.
        return new PayloadCandidate.Staged(
            $"Staged payload '{manifest.PayloadLabel}' ({sha}) re-verified at start: signature, manifest, " +
            "quarantine, runtime, Revit year, loader API, security floor and every blob.",
            VerifiedPayload.FromStore(store, sha, manifest));
    }

    /// <summary>
    /// Read and trust the staged manifest, or <c>null</c> with why.
    /// </summary>
    private static PayloadManifest ReadSignedManifest(
        PayloadStore store, AddinUpdateTrust trust, string sha, out string refusal)
    {
        (byte[] Manifest, byte[] Signature)? raw;
        try
        {
            raw = store.ReadManifest(sha);
        }
        catch (Exception ex) when (PayloadStore.IsStoreFailure(ex))
        {
            refusal = $"its manifest could not be read: {ex.Message}"; return null;
        }

        // A null result means the store holds no manifest under this digest.
        if (raw is not var (bytes, signature))
        {
            refusal = "its manifest is not in the store."; return null;
        }

        var verdict = ManifestSignature.Verify(bytes, signature, trust.SigningKeysSpki);
        if (!verdict.IsVerified)
        {
            refusal = verdict.Reason; return null;
        }

        // Bytes that still verify can be a different payload from the one they were
        // staged under, so the two must agree.
        var actual = PayloadVerifier.Sha256Hex(bytes);
        // Ordinal: the staged digest must be spelled exactly as Sha256Hex spells it, case
        // included.
        if (!string.Equals(actual, sha, StringComparison.Ordinal))
        {
            refusal = $"its manifest now hashes to {actual}."; return null;
        }

        try
        {
            // Callers test the returned manifest, not this string. It is set only because an out
            // parameter must be assigned.
            refusal = string.Empty;
            // Only FormatException becomes a refusal; any other exception from Parse propagates.
            return PayloadManifest.Parse(Encoding.UTF8.GetString(bytes));
        }
        catch (FormatException ex)
        {
            refusal = $"its manifest does not parse: {ex.Message}"; return null;
        }
    }

    /// <summary>
    /// Withdraws the staged payload and answers with the baseline, naming why — see
    /// <see cref="PayloadCandidate.Baseline.RefusedStagedPayload"/>.
    /// </summary>
    private static PayloadCandidate.Baseline Withdraw(
        PayloadStore store, LoaderTarget loader, string what, string reason, string baselineDirectory)
    {
        string withdrawn;
        try
        {
            // Clearing the pointer keeps the next start from re-checking the same payload.
            store.ClearActive(loader);
            withdrawn = "It is no longer staged.";
        }
        catch (Exception ex) when (PayloadStore.IsStoreFailure(ex))
        {
            // The baseline is returned either way; a pointer left in place is re-verified and
            // withdrawn again at the next start.
            withdrawn = $"Its pointer could not be cleared either, so the next start checks it again: {ex.Message}";
        }

        // RefusedStagedPayload is set whether or not the pointer could be cleared.
        return new PayloadCandidate.Baseline(
            $"{what} was refused at start: {reason} {withdrawn}", baselineDirectory)
        {
            RefusedStagedPayload = true,
        };
    }
}

/// <summary>The result of attempting payload activation. Never null from <see cref="PayloadActivation.Choose"/>.</summary>
public abstract record PayloadCandidate(string Why)
{
    /// <summary>A verified store payload.</summary>
    public sealed record Staged(string Why, VerifiedPayload Payload) : PayloadCandidate(Why);

    /// <summary>Our own install directory.</summary>
    public sealed record Baseline(string Why, string Directory) : PayloadCandidate(Why)
    {
        /// <summary>
        /// A staged payload was present and was refused at start.
        /// </summary>
        public bool RefusedStagedPayload { get; init; }
    }
}
