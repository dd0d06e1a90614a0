using System.Security.Cryptography;
using System.Text.Json;

namespace RevitAddin.Update;

/// <summary>
/// The release signing keys this install trusts, read from <c>update-trust.json</c> beside the
/// loader. Only a manifest signed by one of these keys may stage or run
/// (<see cref="ManifestSignature"/>).
/// </summary>
/// <remarks>
/// The file names each key as the base64 of its DER <c>SubjectPublicKeyInfo</c>, ECDSA P-256:
/// <code>{ "schema": "lanlafen-ai.addin-update-trust/1", "signing_keys": ["MFkwEwYH…"] }</code>
/// An empty list is a valid trust that verifies nothing.
/// </remarks>
public sealed class AddinUpdateTrust
{
    /// <summary>The trust file's name in the install directory.</summary>
    public const string FileName = "update-trust.json";

    /// <summary>The trust file's schema id.</summary>
    public const string SchemaId = "lanlafen-ai.addin-update-trust/1";

    public AddinUpdateTrust(IReadOnlyList<byte[]> signingKeysSpki)
    {
        ArgumentNullException.ThrowIfNull(signingKeysSpki);
        SigningKeysSpki = signingKeysSpki;
    }

    /// <summary>Each pinned key's DER SubjectPublicKeyInfo, in the file's order.</summary>
    public IReadOnlyList<byte[]> SigningKeysSpki { get; }

    /// <summary>
    /// Reads the install's trust file. A missing, unreadable or malformed file, or a key that is
    /// not an ECDSA P-256 public key, throws <see cref="FormatException"/> naming why, so the
    /// loader runs with updates disabled rather than with a trust it cannot read.
    /// </summary>
    public static AddinUpdateTrust Load(string installDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        var path = Path.Combine(installDirectory, FileName);

        string json;
        try
        {
            json = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new FormatException($"The update trust '{path}' could not be read: {ex.Message}", ex);
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new FormatException($"The update trust '{path}' is not JSON: {ex.Message}", ex);
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema)
                || schema.ValueKind != JsonValueKind.String
                || !string.Equals(schema.GetString(), SchemaId, StringComparison.Ordinal))
            {
                throw new FormatException($"The update trust '{path}' must be an object with schema '{SchemaId}'.");
            }

            if (!root.TryGetProperty("signing_keys", out var keys) || keys.ValueKind != JsonValueKind.Array)
            {
                throw new FormatException($"The update trust '{path}' must list its signing_keys.");
            }

            var spkis = new List<byte[]>();
            foreach (var key in keys.EnumerateArray())
            {
                var index = spkis.Count;
                if (key.ValueKind != JsonValueKind.String)
                {
                    throw new FormatException($"signing_keys[{index}] in '{path}' must be a base64 string.");
                }

                byte[] spki;
                try
                {
                    spki = Convert.FromBase64String(key.GetString()!);
                    // The same import the signature check makes, so a key that could never verify
                    // is refused when the trust is read rather than on the first offer.
                    using var _ = ManifestSignature.ImportP256(spki);
                }
                catch (Exception ex) when (ex is FormatException or CryptographicException)
                {
                    throw new FormatException(
                        $"signing_keys[{index}] in '{path}' is not an ECDSA P-256 SubjectPublicKeyInfo: {ex.Message}", ex);
                }

                spkis.Add(spki);
            }

            return new AddinUpdateTrust(spkis);
        }
    }
}
