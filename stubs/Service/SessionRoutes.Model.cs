// Stand-in for the product's web service: the session's model (the design a turn produced), served to the add-in, put in place of a turn and changed by a person's edits; the import (its inline IFC checked and kept) and its receipt.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RevitAddin.Stubs.Service;

/// <summary>
/// <list type="bullet">
/// <item><c>GET /sessions/{id}/model</c>: the session's current model as it was put; before any, an
/// empty one (no entities, no base hash, branch <c>main</c> at revision 0).</item>
/// <item><c>PUT /sessions/{id}/model</c>: puts a design (a model snapshot: its <c>base_hash</c> and
/// <c>entities</c> at least) as the session's model, as a turn of the service does, and announces
/// <c>model_updated</c> on the session's stream; a person's edit batch posted as an event changes the design put
/// the same way (see <see cref="TakeHumanEdits"/>).</item>
/// <item><c>POST /sessions/{id}/import</c>: takes an import named by its <c>Idempotency-Key</c>, its
/// gzipped IFC inline as base64 (<c>gzip_base64</c>) with the <c>sha256</c> and <c>size</c> of those
/// bytes and the IFC's <c>raw_size</c>; bytes that are not those declared are refused (422), the IFC
/// is kept as <c>imports/{operation}.ifc</c>. The stand-in reads no IFC into the model, so it
/// answers the receipt of the model unchanged, at its branch and content revision.</item>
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
        var id = PutDesign(session, design);
        Json(context, HttpStatusCode.OK, new JsonObject
        {
            ["event_id"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["entities"] = ((JsonArray)design["entities"]!).Count,
        });
    }

    /// <summary>Puts a design as the session's model and announces it as <c>model_updated</c>; answers the announcement's id.</summary>
    private long PutDesign(Session session, JsonObject design)
    {
        var announced = new JsonObject { ["type"] = "model_updated", ["base_hash"] = design["base_hash"]!.DeepClone() };
        if (design["operation_id"] is { } operationId) announced["operation_id"] = operationId.DeepClone();
        _models[session.Id] = design;
        return AddEvent(session, announced);
    }

    /// <summary>
    /// Takes a person's edit batch into the session's model as a turn does: each field override is set on the entity
    /// the item names (inside the lone <c>value</c> wrapper where the model holds one on an entity of its type, as the wire
    /// schema does for a field the entity itself does not hold yet), each deleted element is
    /// removed. The new revision (numbered as the <c>model_updated</c> event that announces it, its base hash over its
    /// entities) is the receipt answered to the batch's post, or the model unchanged at its revision when the batch
    /// changed none of its entities; null while no design was put.
    /// </summary>
    private JsonObject? TakeHumanEdits(Session session, JsonObject batch, string? operationId)
    {
        if (!_models.TryGetValue(session.Id, out var current)) return null;
        var model = (JsonObject)current.DeepClone();
        var entities = (JsonArray)model["entities"]!;
        foreach (var item in (batch["payload"]?["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            if (entities.OfType<JsonObject>().FirstOrDefault(e => Text(e, "name") == Text(item, "element_guid")) is not { } entity) continue;
            if (Text(item, "type") == "element_deleted") entities.Remove(entity);
            foreach (var change in (item["overrides"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                if (Text(change, "field") is not { } field || entity["data"] is not JsonObject data) continue;
                var value = change["value"]?.DeepClone();
                data[field] = entities.OfType<JsonObject>().Any(e => Text(e, "type") == Text(entity, "type") && e["data"] is JsonObject other
                        && other[field] is JsonObject { Count: 1 } wrapper && wrapper.ContainsKey("value")) && value is not JsonObject
                    ? new JsonObject { ["value"] = value }
                    : value;
            }
        }
        operationId ??= NewId("op");
        if (JsonNode.DeepEquals(entities, current["entities"]))
            return Receipt("unchanged", operationId, current);
        lock (session.Sync)
        {
            long revision = session.Events.Count + 1;
            model["base_hash"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(entities.ToJsonString()))).ToLowerInvariant();
            model["branch_id"] ??= "main";
            model["content_revision"] = revision;
            model["operation_id"] = operationId;
            PutDesign(session, model);
            return Receipt("committed", operationId, model);
        }
    }

    private static JsonObject Receipt(string status, string operationId, JsonObject model) => new()
    {
        ["status"] = status,
        ["operation_id"] = operationId,
        ["content_revision"] = model["content_revision"]?.DeepClone(),
        ["branch_id"] = model["branch_id"]?.DeepClone(),
    };

    private void Import(HttpListenerContext context, Session session)
    {
        var operationId = context.Request.Headers["Idempotency-Key"];
        if (ReadJson(context) is not JsonObject body || string.IsNullOrWhiteSpace(operationId)
            || Text(body, "transport") != "inline" || Text(body, "gzip_base64") is not { } base64
            || Text(body, "sha256") is not { } sha256 || body["size"]?.GetValue<long>() is not { } size
            || body["raw_size"]?.GetValue<long>() is not { } rawSize)
        {
            Problem(context, HttpStatusCode.UnprocessableEntity,
                "An import is a JSON object named by its Idempotency-Key that carries its gzipped IFC inline (gzip_base64) with its sha256, size and raw_size.");
            return;
        }
        byte[] ifc;
        try
        {
            var gzip = Convert.FromBase64String(base64);
            if (Mismatch(gzip, sha256, size) is { } mismatch)
            {
                Problem(context, HttpStatusCode.UnprocessableEntity, $"The import's gzipped bytes {mismatch}.");
                return;
            }
            using var unzipped = new MemoryStream();
            using (var unzip = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress)) unzip.CopyTo(unzipped);
            ifc = unzipped.ToArray();
        }
        catch (Exception ex) when (ex is FormatException or InvalidDataException)
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "The import's gzip_base64 is not base64 of a gzip: " + ex.Message);
            return;
        }
        if (ifc.LongLength != rawSize)
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, $"The import's IFC is {ifc.LongLength} bytes, not the {rawSize} declared.");
            return;
        }
        var imports = Path.Combine(_folder, "imports");
        Directory.CreateDirectory(imports);
        File.WriteAllBytes(Path.Combine(imports, operationId + ".ifc"), ifc);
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
