namespace RevitAddin.Core;

/// <summary>
/// The video pages the add-in may hand to the system browser: an https watch page on YouTube
/// (youtube.com/watch?v=…, youtu.be/…). The pane never plays them itself.
/// </summary>
public static class VideoLinkPolicy
{
    /// <summary>The watch page to open for a YouTube video link; null for anything else.</summary>
    public static Uri? SystemBrowserTarget(string? requestedUri)
    {
        if (!Uri.TryCreate(requestedUri, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort)
            return null;
        var host = uri.Host.ToLowerInvariant();
        // youtu.be carries the video id as its one path segment.
        if (host == "youtu.be")
            return uri.AbsolutePath.Trim('/') is { Length: > 0 } id && !id.Contains('/') ? uri : null;
        if (host is not ("youtube.com" or "www.youtube.com" or "m.youtube.com")) return null;
        // Only a watch page names a video; the rest of the site is not a video link.
        return uri.AbsolutePath == "/watch" && uri.Query.Contains("v=", StringComparison.Ordinal) ? uri : null;
    }

    public static string CouldNotOpenNotice(Uri video)
    {
        ArgumentNullException.ThrowIfNull(video);
        return "Lanlafen AI could not open your browser. To watch this video, open this page in your browser: " +
               video.AbsoluteUri;
    }
}
