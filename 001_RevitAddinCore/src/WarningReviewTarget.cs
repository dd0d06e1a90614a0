namespace RevitAddin.Core;

/// <summary>Owns the session values frozen before an ordered event batch is composed.</summary>
public sealed record WarningReviewTarget(
    ServiceClient Client,
    string SessionId,
    string SessionToken,
    string SourceProjectId);
