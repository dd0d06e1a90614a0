// Stand-in for the product's web service: the add-in payload routes PayloadClient calls (manifest, detached signature, blobs by sha256), served from a folder.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace RevitAddin.Stubs.Service;

/// <summary>
/// Serves one payload from a folder, read afresh on every request so a new payload is served
/// as soon as it is published there:
/// <code>
/// &lt;folder&gt;/manifest.json       the manifest, byte for byte as signed
/// &lt;folder&gt;/manifest.json.sig   its detached signature (absent: the payload is unsigned)
/// &lt;folder&gt;/files/&lt;path&gt;       each file the manifest names, under its manifest path
/// </code>
/// Every request must carry a bearer session token; when the service was started with one,
/// it must be that token.
/// </summary>
public sealed class PayloadRoutes : IServiceRoutes
{
    private const string Prefix = "/addin/payload/";
    private const string ManifestRoute = Prefix + "manifest";
    private const string SignatureRoute = Prefix + "manifest.sig";
    private const string FileRoute = Prefix + "file/";

    public const string ManifestFileName = "manifest.json";
    public const string SignatureFileName = "manifest.json.sig";
    public const string FilesFolderName = "files";

    private readonly string _folder;
    private readonly string? _sessionToken;

    public PayloadRoutes(string folder, string? sessionToken = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = Path.GetFullPath(folder);
        _sessionToken = string.IsNullOrWhiteSpace(sessionToken) ? null : sessionToken;
    }

    /// <summary>The sha256 of the manifest served now, the value a grants frame offers; null when none is published.</summary>
    public string? ServedPayloadSha256()
    {
        var manifest = ReadOrNull(Path.Combine(_folder, ManifestFileName));
        return manifest is null ? null : Convert.ToHexString(SHA256.HashData(manifest)).ToLowerInvariant();
    }

    public bool TryHandle(HttpListenerContext context, string path)
    {
        if (!path.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        if (context.Request.HttpMethod is not ("GET" or "HEAD"))
        {
            Respond.Text(context, HttpStatusCode.MethodNotAllowed, "Payload routes are read-only.");
            return true;
        }

        if (!Authorized(context.Request))
        {
            context.Response.AddHeader("WWW-Authenticate", "Bearer");
            Respond.Text(context, HttpStatusCode.Unauthorized, "A bearer session token is required.");
            return true;
        }

        switch (path)
        {
            case ManifestRoute:
                ServeFile(context, Path.Combine(_folder, ManifestFileName), "application/json", "No payload is published.");
                return true;
            case SignatureRoute:
                ServeFile(context, Path.Combine(_folder, SignatureFileName), "application/octet-stream", "The payload is unsigned.");
                return true;
        }

        if (path.StartsWith(FileRoute, StringComparison.Ordinal))
        {
            ServeBlob(context, Uri.UnescapeDataString(path[FileRoute.Length..]));
            return true;
        }

        Respond.Text(context, HttpStatusCode.NotFound, $"No payload route {path}.");
        return true;
    }

    private bool Authorized(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"];
        if (header is null || !header.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return false;
        }

        var token = header["Bearer ".Length..].Trim();
        return token.Length > 0 && (_sessionToken is null || string.Equals(token, _sessionToken, StringComparison.Ordinal));
    }

    private static void ServeFile(HttpListenerContext context, string path, string contentType, string whenMissing)
    {
        var bytes = ReadOrNull(path);
        if (bytes is null)
        {
            Respond.Text(context, HttpStatusCode.NotFound, whenMissing);
            return;
        }

        Respond.Bytes(context, HttpStatusCode.OK, contentType, bytes);
    }

    /// <summary>
    /// The blob is the file the published manifest names under this sha. Its bytes are served as
    /// they are on disk: checking them against the sha is the client's job.
    /// </summary>
    private void ServeBlob(HttpListenerContext context, string sha256)
    {
        if (sha256.Length != 64 || !sha256.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f'))
        {
            Respond.Text(context, HttpStatusCode.BadRequest, $"'{sha256}' is not a lowercase sha256.");
            return;
        }

        var manifest = ReadOrNull(Path.Combine(_folder, ManifestFileName));
        if (manifest is null)
        {
            Respond.Text(context, HttpStatusCode.NotFound, "No payload is published.");
            return;
        }

        var relative = FilePathFor(manifest, sha256);
        if (relative is null)
        {
            Respond.Text(context, HttpStatusCode.NotFound, $"The published manifest names no file {sha256}.");
            return;
        }

        var filesRoot = Path.Combine(_folder, FilesFolderName);
        var full = Path.GetFullPath(Path.Combine(filesRoot, relative));
        // A manifest path never leaves the files folder.
        if (!full.StartsWith(filesRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            Respond.Text(context, HttpStatusCode.BadRequest, $"'{relative}' is outside the payload's files.");
            return;
        }

        ServeFile(context, full, "application/octet-stream", $"File '{relative}' is named by the manifest but not published.");
    }

    private static string? FilePathFor(byte[] manifest, string sha256)
    {
        using var document = JsonDocument.Parse(manifest);
        if (!document.RootElement.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var file in files.EnumerateArray())
        {
            if (file.ValueKind == JsonValueKind.Object
                && file.TryGetProperty("sha256", out var sha) && sha.ValueKind == JsonValueKind.String
                && string.Equals(sha.GetString(), sha256, StringComparison.Ordinal)
                && file.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.String)
            {
                return path.GetString();
            }
        }

        return null;
    }

    private static byte[]? ReadOrNull(string path)
    {
        try
        {
            return File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }
}
