using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// Host query `refresh_linked_context`: asks for a linked-context refresh of the
/// watched session and answers whether a pass was requested, is already running,
/// ran recently, or nothing is being watched.
/// </summary>
/// <remarks>
/// The request must name the watched session: a missing or different session id
/// is answered with "other_session".
/// </remarks>
public sealed class LinkedContextRefreshQuery : IHostQueryHandler
{
    public const string HostKind = "refresh_linked_context";
    private readonly Func<string?> _currentSessionId;
    private readonly Func<LinkedContextRefreshRequest?> _requestRefresh;

    public LinkedContextRefreshQuery(
        Func<string?> currentSessionId,
        Func<LinkedContextRefreshRequest?> requestRefresh)
    {
        _currentSessionId = currentSessionId;
        _requestRefresh = requestRefresh;
    }

    public string Kind => "host_query";

    /// <summary>
    /// A payload that is not an object, or whose host_kind is missing or not a string, is not
    /// handled.
    /// </summary>
    public bool CanHandle(JsonElement payload) => StringProperty(payload, "host_kind") == HostKind;

    public object Handle(JsonElement payload)
    {
        var token = _currentSessionId();
        // This is checked before the session id, so with nothing watched every request is answered
        // "not_watching".
        if (token is null) { return new Answer("not_watching"); }
        // A missing or non-string session_id reads as null, which never equals a non-null token.
        if (StringProperty(payload, "session_id") != token)
        {
            return new Answer("other_session");
        }
        // A null result from the requester, or any other value, is answered "not_watching".
        return new Answer(_requestRefresh() switch
        {
            LinkedContextRefreshRequest.Raise => "requested",
            LinkedContextRefreshRequest.Queued => "already_running",
            LinkedContextRefreshRequest.RecentlyRefreshed => "recently_refreshed",
            _ => "not_watching",
        });
    }

    private static string? StringProperty(JsonElement payload, string name)
    {
        return payload.ValueKind == JsonValueKind.Object
               && payload.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    private sealed record Answer(string LinkedContextRefresh);
}
