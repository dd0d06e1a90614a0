// Stand-in for the product's web service: the pane's session routes (the session's state handshake, its project-context capability, one operation's receipt), read from the session's stored events.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RevitAddin.Stubs.Service;

public sealed partial class SessionRoutes
{
    /// <summary>
    /// <c>GET /sessions/{id}</c>: the session's state as its stored events make it: the base hash over
    /// them, their count as the directive sequence; nothing is open or waiting in this stand-in.
    /// </summary>
    private static void State(HttpListenerContext context, Session session)
    {
        List<(long Id, string Json)> events;
        lock (session.Sync) events = session.Events.ToList();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", events.Select(e => e.Json)))))
            .ToLowerInvariant();
        var state = new JsonObject
        {
            ["artifacts"] = new JsonArray(),
            ["base_hash"] = hash,
            ["directive_seq"] = events.Count,
            ["model_summary"] = new JsonObject(),
            ["open_prompts"] = new JsonObject(),
            ["outbox_files"] = new JsonArray(),
            ["parameter_groups"] = new JsonObject(),
            ["transcript"] = new JsonArray(),
        };
        if (session.ProjectId is { } projectId) state["project_id"] = projectId;
        Json(context, HttpStatusCode.OK, state);
    }

    /// <summary><c>GET /sessions/{id}/project/context</c>: enabled once the session is pinned to a project.</summary>
    private static void ProjectContext(HttpListenerContext context, Session session) =>
        Json(context, HttpStatusCode.OK, new JsonObject { ["enabled"] = session.ProjectId is not null });

    /// <summary>
    /// <c>GET /sessions/{id}/operations/{operationId}</c>: the receipt of the stored event that carried
    /// that <c>operation_id</c> (committed at the event's id as its revision); 404 when none did.
    /// </summary>
    private static void Operation(HttpListenerContext context, Session session, string operationId)
    {
        lock (session.Sync)
        {
            foreach (var (id, json) in session.Events)
            {
                if (JsonNode.Parse(json) is not JsonObject e || !HasOperation(e, operationId)) continue;
                Json(context, HttpStatusCode.OK, new JsonObject
                {
                    ["status"] = "committed",
                    ["operation_id"] = operationId,
                    ["content_revision"] = id,
                    ["branch_id"] = "main",
                });
                return;
            }
        }
        Problem(context, HttpStatusCode.NotFound, $"No change {operationId} in session {session.Id}.");
    }

    private static bool HasOperation(JsonObject e, string operationId) =>
        e["operation_id"]?.GetValueKind() == System.Text.Json.JsonValueKind.String && e["operation_id"]!.GetValue<string>() == operationId
        || e["payload"] is JsonObject payload && payload["operation_id"]?.GetValueKind() == System.Text.Json.JsonValueKind.String
           && payload["operation_id"]!.GetValue<string>() == operationId;
}
