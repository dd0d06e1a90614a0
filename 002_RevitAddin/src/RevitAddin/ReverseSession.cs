/*
 * Immutable session state: service client, session id and token, base hash, plus optional project,
 * document and level-name context.
 */
using RevitAddin.Core;

namespace RevitAddin;

public sealed record ReverseSession(
    ServiceClient Client,
    string SessionId,
    string SessionToken,
    string BaseHash,
    string? SourceProjectId = null,
    string ProjectId = "",
    object? SessionDocument = null
    )
{
    public string? DocumentIncarnation { get; init; }

    public ReverseLevelNames LevelNames { get; init; } = ReverseLevelNames.None;
}
