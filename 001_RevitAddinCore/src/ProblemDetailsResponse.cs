using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Reads the members of Problem Details error responses: whether a conflict is to be retried,
/// the message to present for a refusal, and the structured extensions a conflict may carry.
/// </summary>
public static class ProblemDetailsResponse
{
    /// <summary>
    /// Cap, in UTF-16 chars, on any raw body or joined validation list quoted in a message; a
    /// 401-char text keeps its first 400 chars plus "…".
    /// </summary>
    private const int MaxQuotedBodyLength = 400;

    /// <summary>
    /// True when the body is a JSON object whose <c>retry_same_operation</c> member is exactly
    /// <see langword="false"/>: repeating the same request is not expected to succeed.
    /// </summary>
    /// <remarks>
    /// Anything that lacks the member, carries another value, is not a JSON object or is not JSON
    /// at all answers <see langword="false"/>.
    /// </remarks>
    public static bool IsPermanentConflict(string responseBody)
        => ClassifyConflict(responseBody).Permanent;

    /// <summary>
    /// True when the conflict is permanent, the body says <c>reconciliation_required: true</c>,
    /// and <c>input_status</c> is not <c>"refused"</c>.
    /// </summary>
    public static bool AsksForANewOperation(string responseBody)
        => ClassifyConflict(responseBody).AsksForANewOperation;

    /// <summary>
    /// Both flags come from one parse. The second is only ever true when the first is, and any
    /// parse failure or non-object root answers (false, false), so the conflict reads as retryable.
    /// </summary>
    internal static (bool Permanent, bool AsksForANewOperation) ClassifyConflict(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (Permanent: false, AsksForANewOperation: false);
            }

            // Exactly false, not "absent or anything falsey".
            if (!(document.RootElement.TryGetProperty("retry_same_operation", out var retrySameOperation)
                && retrySameOperation.ValueKind == JsonValueKind.False))
            {
                return (Permanent: false, AsksForANewOperation: false);
            }

            // Only a JSON true counts here; the string "true" or a number leaves reconciliation
            // not required.
            var reconciliationRequired = document.RootElement.TryGetProperty("reconciliation_required", out var reconciliation)
                && reconciliation.ValueKind == JsonValueKind.True;
            // The comparison is ordinal and case-sensitive, so "Refused" does not count, and an
            // absent or non-string member reads as not refused.
            var inputRefused = string.Equals(
                StringMember(document.RootElement, "input_status"), "refused", StringComparison.Ordinal);

            return (Permanent: true, AsksForANewOperation: reconciliationRequired && !inputRefused);
        }
        catch (JsonException)
        {
            return (Permanent: false, AsksForANewOperation: false);
        }
    }

    /// <summary>
    /// The message for a refusal: the status, the problem <c>type</c> and the structured
    /// <c>detail</c> when the body carries one, followed by any validation errors; otherwise the
    /// raw status and (shortened) body, and the empty-body case stated as such.
    /// </summary>
    public static string Describe(int status, string responseBody)
    {
        // An empty body makes JsonDocument.Parse throw JsonException, so it falls through to the
        // "(empty body)" branch below.
        ArgumentNullException.ThrowIfNull(responseBody);
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && StringMember(document.RootElement, "detail") is { } detail)
            {
                // A body with a string detail but no string type falls back to "about:blank", the
                // Problem Details default type.
                var type = StringMember(document.RootElement, "type") ?? "about:blank";
                return $"{status} {type}: {detail}{ValidationErrors(document.RootElement)}";
            }
        }
        catch (JsonException)
        {
            // Not a structured body; the raw text is the message.
        }

        // For example, status 502 with a 1000-char HTML body gives "502 " plus its first 400 chars
        // and "…".
        return responseBody.Length == 0 ? $"{status} (empty body)" : $"{status} {Shorten(responseBody)}";
    }

    /// <summary>The structured <c>detail</c> of a problem-detail body, or <c>null</c> when the
    /// body is not structured or carries no string <c>detail</c>.</summary>
    public static string? DetailOf(string responseBody)
    {
        ArgumentNullException.ThrowIfNull(responseBody);
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? StringMember(document.RootElement, "detail")
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? StringMember(JsonElement owner, string name)
        => owner.TryGetProperty(name, out var member) && member.ValueKind == JsonValueKind.String
            ? member.GetString()
            : null;

    private static string ValidationErrors(JsonElement problem)
    {
        if (!problem.TryGetProperty("errors", out var errors) || errors.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        var items = new List<string>();
        foreach (var error in errors.EnumerateArray())
        {
            if (error.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Path parts are joined with dots, so ["body","width",0] gives "body.width.0"; string
            // parts render without quotes. A missing or non-array loc shows "?".
            var loc = error.TryGetProperty("loc", out var location) && location.ValueKind == JsonValueKind.Array
                ? string.Join(".", location.EnumerateArray().Select(part => part.ToString()))
                : "?";
            items.Add($"{loc}: {StringMember(error, "msg") ?? "?"}");
        }

        // The cap applies to the whole joined list, not to each entry. An errors array with no
        // object entries adds nothing.
        return items.Count == 0 ? string.Empty : $" [{Shorten(string.Join("; ", items))}]";
    }

    private static string Shorten(string text) => text.Length <= MaxQuotedBodyLength
        ? text
        : $"{text.AsSpan(0, MaxQuotedBodyLength)}…";

    /// <summary>
    /// The "claimed_path" extension a conflict's body answers with. Null when the body is not an
    /// object, does not deserialize as the contract's problem, or the member is absent or not a
    /// string.
    /// </summary>
    public static string? ClaimedPathOf(string responseBody)
    {
        JsonDocument parsed;
        try
        {
            parsed = JsonDocument.Parse(responseBody);
        }
        catch (JsonException)
        {
            return null;
        }

        using var document = parsed;
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        ProblemDetails? problem;
        try
        {
            // claimed_path is looked up only among the members the contract type collects as
            // extension data, not in the raw root.
            problem = JsonSerializer.Deserialize<ProblemDetails>(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }

        return problem?.ExtensionData is { } extension
            && extension.TryGetValue("claimed_path", out var claimedPath)
            && claimedPath.ValueKind == JsonValueKind.String
                ? claimedPath.GetString()
                : null;
    }
}
