// Stand-in for the product's web service: the session's model (the design a turn produced), served to the add-in and put in place of a turn; the import's receipt.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;

namespace RevitAddin.Stubs.Service;

/// <summary>
/// <list type="bullet">
/// <item><c>GET /sessions/{id}/model</c>: the session's current model as it was put; before any, an
/// empty one (no entities, no base hash, branch <c>main</c> at revision 0).</item>
/// <item><c>PUT /sessions/{id}/model</c>: puts a design (a model snapshot: its <c>base_hash</c> and
/// <c>entities</c> at least) as the session's model, as a turn of the service does, and announces
/// <c>model_updated</c> on the session's stream.</item>
/// <item><c>POST /sessions/{id}/import</c>: takes an import named by its <c>Idempotency-Key</c>; the
/// stand-in reads no IFC into the model, so it answers the receipt of the model unchanged, at its
/// branch and content revision.</item>
/// </list>
/// </summary>
public sealed partial class SessionRoutes
{
    private readonly ConcurrentDictionary<string, JsonObject> _models = new(StringComparer.Ordinal);

    private JsonObject CurrentModel(Session session)
    {
        if (_models.TryGetValue(session.Id, out var model)) return model;
        var empty = new JsonObject { ["base_hash"] = "", ["branch_id"] = "main", ["content_revision"] = 0, ["entities"] = new JsonArray() };
        if (session.ProjectId is { } projectId) empty["project_id"] = projectId;
        return empty;
    }

    private void GetModel(HttpListenerContext context, Session session) =>
        Json(context, HttpStatusCode.OK, CurrentModel(session));

    private void PutModel(HttpListenerContext context, Session session)
    {
        if (ReadJson(context) is not JsonObject design || design["entities"] is not JsonArray
            || design["base_hash"]?.GetValueKind() != System.Text.Json.JsonValueKind.String)
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "A design is a model snapshot: its base_hash and a list of entities.");
            return;
        }
        var announced = new JsonObject { ["type"] = "model_updated", ["base_hash"] = design["base_hash"]!.DeepClone() };
        if (design["operation_id"] is { } operationId) announced["operation_id"] = operationId.DeepClone();
        long id;
        lock (session.Sync)
        {
            _models[session.Id] = design;
            id = session.Events.Count + 1;
            session.Events.Add((id, announced.ToJsonString()));
            Monitor.PulseAll(session.Sync);
        }
        Json(context, HttpStatusCode.OK, new JsonObject
        {
            ["event_id"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["entities"] = ((JsonArray)design["entities"]!).Count,
        });
    }

    private void Import(HttpListenerContext context, Session session)
    {
        var operationId = context.Request.Headers["Idempotency-Key"];
        if (ReadJson(context) is not JsonObject || string.IsNullOrWhiteSpace(operationId))
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "An import is a JSON object named by its Idempotency-Key.");
            return;
        }
        var model = CurrentModel(session);
        Json(context, HttpStatusCode.OK, new JsonObject
        {
            ["status"] = "unchanged",
            ["operation_id"] = operationId,
            ["content_revision"] = model["content_revision"]?.DeepClone(),
            ["branch_id"] = model["branch_id"]?.DeepClone(),
        });
    }
}
