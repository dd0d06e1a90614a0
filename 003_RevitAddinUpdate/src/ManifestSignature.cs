using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace RevitAddin.Update;

/// <summary>The answer to "is this manifest really ours?", as an explicit state rather than a
/// boolean. These shapes mean different things and have different remedies, and the
/// notice names the right one rather than one generic error.</summary>
public enum ManifestSignatureStatus
{
    /// <summary>It was made by a pinned release key. This is the only shape that lets
    /// anything further happen.</summary>
    Verified,

    /// <summary>There is no signature at all. Its origin is unknown, so it is refused.</summary>
    NoSignature,

    /// <summary>It is signed, but by none of the pinned keys: the server is not us, or
    /// the bytes were modified.</summary>
    NotSignedByTrustedKey,
}

/// <summary>The outcome of checking <c>manifest.json</c>'s ECDSA P-256 detached signature.
///
/// The manifest is what grants updates — the digest it carries is the root every blob is
/// verified against — so its signature is what decides whether an artifact from "our"
/// site is a release or whoever owns that site today. Checked against every pinned key,
/// so a rotation can ship a build verifying under both keys before the manifest moves.</summary>
public sealed record ManifestSignatureResult(ManifestSignatureStatus Status, string Reason)
{
    public bool IsVerified => Status == ManifestSignatureStatus.Verified;
}

public static class ManifestSignature
{
    /// <summary>The OID every pinned key's curve must be. A SubjectPublicKeyInfo also
    /// names its curve, so the right curve is checked rather than assumed.</summary>
    internal const string P256Oid = "1.2.840.10045.3.1.7";

    /// <summary>Verify the detached signature over <c>manifest.json</c>'s raw bytes.</summary>
    public static ManifestSignatureResult Verify(byte[] manifestBytes, byte[] signature, IReadOnlyList<byte[]> signingKeysSpki)
    {
        ArgumentNullException.ThrowIfNull(manifestBytes);
        ArgumentNullException.ThrowIfNull(signingKeysSpki);

        // A null or empty signature is refused before any pinned key is imported, so this answer
        // does not depend on the key list.
        if (signature == null || signature.Length == 0)
        {
            return new ManifestSignatureResult(
                ManifestSignatureStatus.NoSignature,
                "The payload manifest came with no signature; refusing it.");
        }

        // Keys are tried in list order and the first that verifies wins. An empty list ends in
        // NotSignedByTrustedKey. A pinned key that fails to import throws out of Verify rather
        // than being skipped.
        foreach (var spki in signingKeysSpki)
        {
            // Disposed at the end of each iteration, and on the early return too.
            using var key = ImportP256(spki);
            if (VerifiesUnder(key, manifestBytes, signature))
            {
                return new ManifestSignatureResult(
                    ManifestSignatureStatus.Verified,
                    "The payload manifest is signed by a pinned release key.");
            }
        }

        return new ManifestSignatureResult(
            ManifestSignatureStatus.NotSignedByTrustedKey,
            "The payload manifest signature is not a strict-DER signature over these bytes by any pinned key; refusing it.");
    }

    /// <summary>
    /// Imports a <c>subjectPublicKeyInfo</c> as a P-256 ECDSA public key; anything else
    /// throws <see cref="CryptographicException"/>.
    /// </summary>
    internal static ECDsa ImportP256(byte[] spki)
    {
        var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(spki, out var read);
            var parameters = key.ExportParameters(false);
            // Rejects trailing bytes after the SubjectPublicKeyInfo, and a key on any other curve,
            // instead of importing them.
            if (read != spki.Length || parameters.Curve.Oid.Value != P256Oid)
            {
                throw new CryptographicException("The key is not an ECDSA P-256 public key.");
            }
            return key;
        }
        catch
        {
            // Disposed on every failure, so the caller only ever has to dispose a key that was
            // returned.
            key.Dispose();
            throw;
        }
    }

    /// <summary>Strict DER only: accepting two spellings of one signature only widens the set of
    /// checks made against an attacker-reachable feed.</summary>
    private static bool VerifiesUnder(ECDsa key, byte[] manifestBytes, byte[] signature)
    {
        try
        {
            // Only DER-encoded signatures verify; a 64-byte r||s signature in IEEE P1363 form
            // fails here.
            return key.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            // Malformed signature bytes can throw. They count as not verifying under this key, so
            // the next key is still tried.
            return false;
        }
    }
}
