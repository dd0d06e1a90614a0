// Stand-in for the product's release pipeline: publishes a folder of files as a signed payload (manifest.json, its ECDSA P-256 signature, the files) into the folder the service stand-in serves.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

namespace RevitAddin.Stubs.Service;

/// <summary>What to publish: every file under <see cref="SourceFolder"/>, by its relative path.</summary>
public sealed record PayloadRelease(
    string SourceFolder,
    string Label,
    string Tfm,
    IReadOnlyList<int> RevitYears,
    string MinLoaderContract,
    long SecurityFloor,
    string? SourceCommit = null);

/// <summary>
/// Writes a payload the way a release does: the manifest (schema
/// <c>lanlafen-ai.addin-payload/1</c>) listing each file's path, sha256 and size, a strict-DER
/// ECDSA P-256 / SHA-256 signature over the manifest's exact bytes, and the files. The signing
/// key is a PEM file of the publisher's own; <see cref="PinKey"/> writes its public half into an
/// install's <c>update-trust.json</c>.
/// </summary>
public static class PayloadPublisher
{
    public const string ManifestSchema = "lanlafen-ai.addin-payload/1";
    public const string TrustSchema = "lanlafen-ai.addin-update-trust/1";
    public const string TrustFileName = "update-trust.json";

    /// <summary>Publishes into <paramref name="outFolder"/>; a null key publishes it unsigned. Returns the manifest's sha256.</summary>
    public static string Publish(PayloadRelease release, string outFolder, ECDsa? signingKey)
    {
        ArgumentNullException.ThrowIfNull(release);
        ArgumentException.ThrowIfNullOrWhiteSpace(outFolder);
        var source = Path.GetFullPath(release.SourceFolder);
        var paths = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(source, path).Replace('\\', '/'))
            .Order(StringComparer.Ordinal)
            .ToArray();
        if (paths.Length == 0)
        {
            throw new InvalidOperationException($"'{source}' holds no files to publish.");
        }

        var files = new JsonArray();
        var shas = new StringBuilder();
        foreach (var relative in paths)
        {
            var bytes = File.ReadAllBytes(Path.Combine(source, relative));
            var sha = Sha256Hex(bytes);
            shas.Append(relative).Append(':').Append(sha).Append('\n');
            files.Add(new JsonObject { ["path"] = relative, ["sha256"] = sha, ["size"] = bytes.LongLength });
        }

        // Without a commit given, the content decides one: the same files give the same commit.
        var commit = release.SourceCommit
            ?? Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(shas.ToString()))).ToLowerInvariant();
        var years = new JsonArray();
        foreach (var year in release.RevitYears)
        {
            years.Add(year);
        }

        var manifest = new JsonObject
        {
            ["schema"] = ManifestSchema,
            ["payload_label"] = release.Label,
            ["source_commit"] = commit,
            ["tfm"] = release.Tfm,
            ["revit_years"] = years,
            ["min_loader_contract"] = release.MinLoaderContract,
            ["security_floor"] = release.SecurityFloor,
            ["files"] = files,
        };
        var manifestBytes = Encoding.UTF8.GetBytes(manifest.ToJsonString(Indented));

        // The old payload goes first, so nothing of it is served beside the new manifest.
        if (Directory.Exists(outFolder))
        {
            Directory.Delete(outFolder, recursive: true);
        }

        var filesOut = Path.Combine(outFolder, PayloadRoutes.FilesFolderName);
        foreach (var relative in paths)
        {
            var target = Path.Combine(filesOut, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(source, relative), target);
        }

        File.WriteAllBytes(Path.Combine(outFolder, PayloadRoutes.ManifestFileName), manifestBytes);
        if (signingKey is not null)
        {
            File.WriteAllBytes(
                Path.Combine(outFolder, PayloadRoutes.SignatureFileName),
                signingKey.SignData(manifestBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        }

        return Sha256Hex(manifestBytes);
    }

    /// <summary>Reads the PEM signing key, making a new P-256 key there first when the file does not exist.</summary>
    public static ECDsa LoadOrCreateKey(string pemPath)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(pemPath))
        {
            key.ImportFromPem(File.ReadAllText(pemPath));
            return key;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pemPath))!);
        File.WriteAllText(pemPath, key.ExportPkcs8PrivateKeyPem());
        return key;
    }

    /// <summary>Adds the key's public half to the install's trust file (made when absent); a key already pinned is not added twice.</summary>
    public static void PinKey(ECDsa key, string installFolder)
    {
        var path = Path.Combine(installFolder, TrustFileName);
        var trust = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path))!.AsObject()
            : new JsonObject { ["schema"] = TrustSchema, ["signing_keys"] = new JsonArray() };
        var keys = trust["signing_keys"]!.AsArray();
        var spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        if (!keys.Any(existing => string.Equals(existing?.GetValue<string>(), spki, StringComparison.Ordinal)))
        {
            keys.Add(spki);
        }

        Directory.CreateDirectory(installFolder);
        File.WriteAllText(path, trust.ToJsonString(Indented));
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
