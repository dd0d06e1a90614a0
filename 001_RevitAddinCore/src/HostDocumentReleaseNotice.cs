using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// One line to put in front of an author, about a design-ownership claim the
/// server would not release.
/// </summary>
public sealed record HostDocumentReleaseNotice(string ProjectId, string Text)
{
    /// <summary>
    /// The notice as a JSON frame for the host.
    /// </summary>
    public string Frame()
        => JsonSerializer.Serialize(new { type = "host_document_release_notice", projectId = ProjectId, text = Text });
}

/// <summary>
/// The words of a <see cref="HostDocumentReleaseNotice"/>.
/// </summary>
public static class HostDocumentReleaseNotices
{
    /// <summary>One sentence about a release the server refused or did not hold.</summary>
    /// <param name="answered">The settlement just reported.</param>
    /// <param name="earlier">Settlements already reported this session.</param>
    /// <param name="open">
    /// The releases this session still owes. A not-held answer is explained
    /// only once none of them is for the same document.
    /// </param>
    public static HostDocumentReleaseNotice? For(
        HostDocumentReleaseSettlement answered,
        IReadOnlyCollection<HostDocumentReleaseSettlement> earlier,
        IReadOnlyCollection<HostDocumentRelease> open)
    {
        ArgumentNullException.ThrowIfNull(answered);
        ArgumentNullException.ThrowIfNull(earlier);
        ArgumentNullException.ThrowIfNull(open);

        var release = answered.Release;
        switch (answered.Outcome)
        {
            case HostDocumentReleaseOutcome.Refused:
                // An earlier noticed refusal of the same project with the same
                // status has already put this sentence before the author.
                if (earlier.Any(other => other.Noticed && SameProject(other.Release, release) && other.Outcome == HostDocumentReleaseOutcome.Refused && other.Status == answered.Status))
                    return null;
                return new HostDocumentReleaseNotice(release.ProjectId, RefusedText(release, answered.Status));

            case HostDocumentReleaseOutcome.NotHeld:
                // Every settlement about this document is explained together,
                // once none of its releases is still owed and all of them came
                // back not held without having been noticed.
                HostDocumentReleaseSettlement[] about = [.. earlier.Where(other => SameDocument(other.Release, release)), answered];
                // The answered settlement is part of "about", so it counts too. One Released or
                // Refused settlement for the document, or one already noticed, keeps this
                // explanation from ever being given.
                if (open.Any(other => SameDocument(other, release)) ||
                    !about.All(other => other.Outcome == HostDocumentReleaseOutcome.NotHeld && !other.Noticed))
                    return null;

                return new HostDocumentReleaseNotice(
                    release.ProjectId,
                    NotHeldText([.. about.Select(other => other.Release.Where).Distinct(StringComparer.Ordinal)]));

            default:
                // A released claim needs no explanation.
                return null;
        }
    }

    private static string RefusedText(HostDocumentRelease release, int? status)
    {
        // A 403 depends on the account, not on the request, so it gets its own sentence pointing
        // at the project's owner instead of the "does not resend" wording.
        if (status == 403)
        {
            return
                $"Lanlafen AI could not free its design from {release.Where}, because the account signed in to Lanlafen AI may not " +
                $"change that Lanlafen AI project. {CopyRefused} To free it, the project's owner opens the central model in " +
                "Revit, then opens any Lanlafen AI model so the release is sent.";
        }

        return
            $"Lanlafen AI could not free its design from {release.Where}: the server answered {Status(status)}, and it " +
            $"would answer the same again, so Lanlafen AI does not resend it. {CopyRefused} {ConnectTheCopy}";
    }

    /// <summary>
    /// 404 and 422 have their own wording. Other codes fall back to the enum name, e.g. 409 becomes
    /// "409 (Conflict)". A code with no enum name prints the number twice, e.g. "499 (499)".
    /// </summary>
    private static string Status(int? status)
        => status switch
        {
            404 => "404 (this Lanlafen AI service has no such project)",
            422 => "422 (it could not accept the request)",
            { } code => $"{code} ({(System.Net.HttpStatusCode)code})",
            null => "with no status",
        };

    private static string NotHeldText(IReadOnlyList<string> where)
        => "Lanlafen AI asked to free its design from " + string.Join(" and ", where) + ", but the server holds no claim " +
           "by this model there. The claim may have been filed under another spelling of the path (for example a " +
           "mapped drive instead of its network path) or by another file. If that copy is refused, connect it to a " +
           "new Lanlafen AI project instead.";

    private static bool SameProject(HostDocumentRelease left, HostDocumentRelease right)
        => left.Service == right.Service && left.ProjectId == right.ProjectId;

    private static bool SameDocument(HostDocumentRelease left, HostDocumentRelease right)
        => SameProject(left, right) && left.DocumentId == right.DocumentId;

    private const string CopyRefused = "Until the design is freed, a copy of this model opened with Detach from Central is refused as a copy.";
    private const string ConnectTheCopy = "If that copy is refused, connect it to a new Lanlafen AI project instead.";
}
