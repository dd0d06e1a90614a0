using System.Net.Http.Json;

using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Record equality compares Screenshot by its backing buffer, not by its bytes.
/// </summary>
public sealed record FeedbackUpload(
    string Message,
    FeedbackClientDiagnostics Diagnostics,
    ReadOnlyMemory<byte> Screenshot);

public abstract record FeedbackUploadResult
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so a result is always Filed,
    /// Refused or Unreachable.
    /// </summary>
    private FeedbackUploadResult() { }

    /// <summary>The feedback was filed; FeedbackId identifies it.</summary>
    public sealed record Filed(string FeedbackId, string ExpiresAt) : FeedbackUploadResult;

    /// <summary>The service answered with a refusal. Status is the HTTP status code;
    /// Detail is its reason. RetryAfter is how long to wait before trying
    /// again, where the service sent one, else null.</summary>
    public sealed record Refused(int Status, string? Detail, TimeSpan? RetryAfter) : FeedbackUploadResult;

    /// <summary>The request could not be made at all.</summary>
    public sealed record Unreachable() : FeedbackUploadResult;
}
