using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// The machine-readable message for a <c>project_claim_conflict</c>: the problem <c>kind</c> and
/// the <c>claimed_path</c> the service answered with, so every site composes it the same way.
/// </summary>
public static class ProjectClaimConflictMessage
{
    /// <summary>The problem kind inside the serialized message.</summary>
    public const string Kind = "project_claim_conflict";

    /// <summary>
    /// <c>{"kind":"project_claim_conflict","extensions":{"claimed_path":"…"}}</c>, serialized with
    /// <see cref="JsonSerializer"/>; the path is passed through as-is.
    /// </summary>
    public static string Build(string claimedPath)
    {
        // Anonymous member names become the JSON names verbatim. The default encoder escapes
        // non-ASCII and HTML-sensitive characters, and a null path is written as
        // "claimed_path":null.
        var conflict = new
        {
            kind = Kind,
            extensions = new { claimed_path = claimedPath },
        };
        return JsonSerializer.Serialize(conflict);
    }
}
