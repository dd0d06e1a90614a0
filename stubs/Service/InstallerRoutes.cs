// Stand-in for the product's download origin: the installer objects InstallerUrlResolver probes (/releases/msi/<edition>/<file>.msi, HEAD or GET), served from a folder.
using System.Net;

namespace RevitAddin.Stubs.Service;

/// <summary>
/// Serves the installers in <c>&lt;folder&gt;/&lt;edition&gt;/*.msi</c>:
/// <list type="bullet">
/// <item><c>/releases/msi/&lt;edition&gt;/&lt;file&gt;</c>: the installer itself (HEAD answers its headers only);</item>
/// <item><c>/releases/latest/&lt;edition&gt;</c>: a 302 to the newest installer of that edition, by file time.</item>
/// </list>
/// </summary>
public sealed class InstallerRoutes : IServiceRoutes
{
    private const string MsiPrefix = "/releases/msi/";
    private const string LatestPrefix = "/releases/latest/";
    private const string MsiContentType = "application/x-msi";

    private readonly string _folder;

    public InstallerRoutes(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = Path.GetFullPath(folder);
    }

    public bool TryHandle(HttpListenerContext context, string path)
    {
        var isMsi = path.StartsWith(MsiPrefix, StringComparison.Ordinal);
        var isLatest = path.StartsWith(LatestPrefix, StringComparison.Ordinal);
        if (!isMsi && !isLatest)
        {
            return false;
        }

        if (context.Request.HttpMethod is not ("GET" or "HEAD"))
        {
            Respond.Text(context, HttpStatusCode.MethodNotAllowed, "Installers are read-only.");
            return true;
        }

        var segments = path[(isMsi ? MsiPrefix : LatestPrefix).Length..]
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString)
            .ToArray();
        if (segments.Any(segment => segment is "." or ".." || segment.IndexOfAny(['/', '\\', ':']) >= 0))
        {
            Respond.Text(context, HttpStatusCode.BadRequest, "Bad installer path.");
            return true;
        }

        if (isLatest)
        {
            Latest(context, segments);
        }
        else
        {
            Installer(context, segments);
        }

        return true;
    }

    private void Installer(HttpListenerContext context, string[] segments)
    {
        if (segments.Length != 2)
        {
            Respond.Text(context, HttpStatusCode.NotFound, "Installers are /releases/msi/<edition>/<file>.");
            return;
        }

        var file = Path.Combine(_folder, segments[0], segments[1]);
        if (!File.Exists(file))
        {
            Respond.Text(context, HttpStatusCode.NotFound, $"No installer {segments[0]}/{segments[1]}.");
            return;
        }

        Respond.Bytes(context, HttpStatusCode.OK, MsiContentType, File.ReadAllBytes(file));
    }

    private void Latest(HttpListenerContext context, string[] segments)
    {
        var edition = segments.Length == 1 ? Path.Combine(_folder, segments[0]) : null;
        var newest = edition is not null && Directory.Exists(edition)
            ? new DirectoryInfo(edition).EnumerateFiles("*.msi")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ThenByDescending(file => file.Name, StringComparer.Ordinal)
                .FirstOrDefault()
            : null;
        if (newest is null)
        {
            Respond.Text(context, HttpStatusCode.NotFound, "No installer for that edition.");
            return;
        }

        Respond.Redirect(context, $"{MsiPrefix}{Uri.EscapeDataString(segments[0])}/{Uri.EscapeDataString(newest.Name)}");
    }
}
