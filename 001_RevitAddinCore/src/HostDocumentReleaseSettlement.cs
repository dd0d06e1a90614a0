namespace RevitAddin.Core;

/// <summary>
/// One settled release, kept together with the claim it was about.
/// </summary>
/// <param name="Release">The release that was sent.</param>
/// <param name="Outcome">
/// What became of it.
/// </param>
/// <param name="Status">
/// The HTTP status that ended it, when the server refused it; <c>null</c>
/// otherwise.
/// </param>
/// <param name="Noticed">
/// Whether the explanation for this settlement has been put in front of the
/// author.
/// </param>
public sealed record HostDocumentReleaseSettlement(
    HostDocumentRelease Release,
    HostDocumentReleaseOutcome Outcome,
    int? Status = null,
    bool Noticed = false);
