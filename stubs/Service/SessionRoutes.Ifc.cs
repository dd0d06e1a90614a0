// Stand-in for the product's web service: the session routes of the IFC area (family library, native drawing permits and their outcomes, the project's units context, the linked-context registry and its uploads), kept in memory and in a folder.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RevitAddin.Stubs.Service;

/// <summary>
/// <list type="bullet">
/// <item><c>POST /sessions/{id}/family-library</c>: stores the published library (also as
/// <c>family-library/{session}.json</c>) and answers how many entries it holds.</item>
/// <item><c>POST /sessions/{id}/native-drawings/permits</c>: permits one drawing attempt, saying
/// whether an earlier attempt of the same source and purpose may have had an effect and which
/// native id it recorded; <c>POST …/native-drawings/attempts/{attempt}</c> records its outcome.</item>
/// <item><c>POST /sessions/{id}/project/context</c>: stores the document's units observation.</item>
/// <item><c>GET|PUT /sessions/{id}/linked-context</c>: the project's registry of linked models;
/// <c>POST …/linked-context/uploads</c> announces a link's export (its bytes go to
/// <c>PUT /uploads/{id}</c>), <c>POST …/linked-context/uploads/{id}</c> takes it once stored. A
/// registry entry said to be loaded without a stored upload of its version is written as not exported.</item>
/// </list>
/// </summary>
public sealed partial class SessionRoutes
{
    private readonly ConcurrentDictionary<string, IfcAreaState> _ifcAreas = new(StringComparer.Ordinal);

    /// <summary>The family library a session last published, as JSON; null before any.</summary>
    public string? FamilyLibraryOf(string sessionId) => IfcAreaOf(sessionId).FamilyLibrary?.ToJsonString();

    /// <summary>The project context a session last published, as JSON; null before any.</summary>
    public string? ProjectContextOf(string sessionId) => IfcAreaOf(sessionId).ProjectContext?.ToJsonString();

    /// <summary>The drawing attempts a session was permitted: (attempt id, drawing JSON, recorded result JSON or null).</summary>
    public IReadOnlyList<(string AttemptId, string Drawing, string? Result)> DrawingAttemptsOf(string sessionId)
    {
        var area = IfcAreaOf(sessionId);
        lock (area) return area.Attempts.Select(a => (a.Id, a.Drawing.ToJsonString(), a.Result?.ToJsonString())).ToList();
    }

    /// <summary>The linked-context registry the session's project holds, as JSON.</summary>
    public string LinkedContextOf(string sessionId)
    {
        var area = LinkedAreaOf(_sessions[sessionId]);
        lock (area) return area.Registry.ToJsonString();
    }

    private IfcAreaState IfcAreaOf(string key) => _ifcAreas.GetOrAdd(key, _ => new IfcAreaState());

    /// <summary>The registry and linked uploads belong to the project; a session without one keeps its own.</summary>
    private IfcAreaState LinkedAreaOf(Session session) => IfcAreaOf("project:" + (session.ProjectId ?? session.Id));

    private void PostFamilyLibrary(HttpListenerContext context, Session session)
    {
        if (ReadJson(context) is not JsonObject library || library["entries"] is not (null or JsonArray))
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "A family library is an object whose entries are a list.");
            return;
        }
        var count = (library["entries"] as JsonArray)?.Count ?? 0;
        IfcAreaOf(session.Id).FamilyLibrary = library;
        var folder = Path.Combine(_folder, "family-library");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, session.Id + ".json"), library.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Json(context, HttpStatusCode.OK, new JsonObject { ["count"] = count, ["stored"] = true });
    }

    private void PermitNativeDrawing(HttpListenerContext context, Session session)
    {
        if (ReadJson(context) is not JsonObject body
            || body["publication"] is not JsonObject publication || body["drawing"] is not JsonObject drawing
            || Text(publication, "project_id") is not { } projectId || Text(publication, "branch_id") is not { } branchId
            || Text(drawing, "source_id") is not { } sourceId || Text(drawing, "purpose") is not { } purpose
            || Text(drawing, "kind") is null)
        {
            Problem(context, HttpStatusCode.UnprocessableEntity,
                "A drawing permit needs the publication's project and branch and the drawing's source, purpose and kind.");
            return;
        }
        var key = string.Join('\n', projectId, branchId, sourceId, purpose);
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(drawing.ToJsonString()))).ToLowerInvariant();
        var area = IfcAreaOf(session.Id);
        DrawingAttempt attempt;
        bool prior;
        string? expected;
        lock (area)
        {
            var earlier = area.Attempts.Where(a => a.Key == key).ToList();
            // An earlier attempt counts unless its outcome proved it had no effect.
            prior = earlier.Any(a => a.Result?["definitive_no_effect"]?.GetValue<bool>() != true);
            expected = earlier.Select(a => a.Result?["native_unique_id"]?.GetValue<string>()).LastOrDefault(id => id is not null);
            attempt = new DrawingAttempt(NewId("att"), key, digest, drawing);
            area.Attempts.Add(attempt);
        }
        Json(context, HttpStatusCode.Created, new JsonObject
        {
            ["publication"] = publication.DeepClone(),
            ["drawing"] = drawing.DeepClone(),
            ["attempt_id"] = attempt.Id,
            ["request_digest"] = digest,
            ["prior_attempt"] = prior,
            ["expected_native_unique_id"] = expected,
        });
    }

    private void CompleteNativeDrawing(HttpListenerContext context, Session session, string attemptId)
    {
        if (ReadJson(context) is not JsonObject body || body["result"] is not JsonObject result || Text(result, "status") is null)
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "An outcome needs its result with a status.");
            return;
        }
        var area = IfcAreaOf(session.Id);
        lock (area)
        {
            var attempt = area.Attempts.FirstOrDefault(a => a.Id == attemptId);
            if (attempt is null)
            {
                Problem(context, HttpStatusCode.NotFound, $"No drawing attempt {attemptId} in this session.");
                return;
            }
            if (Text(body, "request_digest") != attempt.Digest)
            {
                Problem(context, HttpStatusCode.Conflict, "The outcome names another request than the one permitted.");
                return;
            }
            if (attempt.Result is { } recorded && !JsonNode.DeepEquals(recorded, result))
            {
                Problem(context, HttpStatusCode.Conflict, "This attempt already has another recorded outcome.");
                return;
            }
            attempt.Result = result;
        }
        Json(context, HttpStatusCode.OK, new JsonObject { ["attempt_id"] = attemptId, ["recorded"] = true });
    }

    private void PostProjectContext(HttpListenerContext context, Session session)
    {
        if (ReadJson(context) is not JsonObject body || Text(body, "document_id") is null
            || body["project_units"] is not JsonObject || Text(body, "observation_id") is null)
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "A project context needs its document, its project units and the observation id.");
            return;
        }
        IfcAreaOf(session.Id).ProjectContext = body;
        Json(context, HttpStatusCode.OK, new JsonObject { ["applied"] = true, ["enabled"] = true, ["stored"] = true });
    }

    private void GetLinkedContext(HttpListenerContext context, Session session)
    {
        var area = LinkedAreaOf(session);
        lock (area) Json(context, HttpStatusCode.OK, area.Registry.DeepClone());
    }

    private void AnnounceLinkedUpload(HttpListenerContext context, Session session)
    {
        if (ReadJson(context) is not JsonObject body || body["entry"] is not JsonObject entry
            || Text(entry, "link_document_id") is null || Text(entry, "version_stamp") is null
            || Text(body, "sha256") is not { Length: 64 } sha256
            || body["size"]?.GetValue<long>() is not { } size || size < 0)
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "A linked model upload needs its entry (link document and version), sha256 and size.");
            return;
        }
        var id = NewId("u");
        _uploads[id] = new Upload(session.Id, sha256, size);
        var area = LinkedAreaOf(session);
        lock (area) area.LinkedUploads[id] = entry;
        Json(context, HttpStatusCode.Created, new JsonObject
        {
            ["upload_id"] = id,
            ["upload_url"] = new Uri(BaseAddress ?? new Uri("http://127.0.0.1/"), $"uploads/{id}").AbsoluteUri,
            ["upload_headers"] = new JsonObject { ["Content-Type"] = "application/gzip" },
            ["uploaded"] = false,
        });
    }

    private void TakeLinkedUpload(HttpListenerContext context, Session session, string uploadId)
    {
        var area = LinkedAreaOf(session);
        JsonObject? entry;
        lock (area) area.LinkedUploads.TryGetValue(uploadId, out entry);
        if (entry is null)
        {
            Problem(context, HttpStatusCode.NotFound, $"No linked model upload {uploadId}.");
            return;
        }
        if (!File.Exists(Path.Combine(_folder, "uploads", uploadId + ".gz")))
        {
            Problem(context, HttpStatusCode.Conflict, "The linked model's bytes have not arrived.");
            return;
        }
        lock (area) area.StoredLinks[Text(entry, "link_document_id")!] = (Text(entry, "version_stamp")!, uploadId);
        Json(context, HttpStatusCode.OK, new JsonObject { ["status"] = "loaded", ["stored"] = true });
    }

    private void PutLinkedContext(HttpListenerContext context, Session session)
    {
        if (ReadJson(context) is not JsonObject { } body || body["entries"] is not JsonArray entries
            || entries.Any(e => e is not JsonObject o || Text(o, "link_document_id") is null || Text(o, "status") is null))
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "A registry is a list of entries, each with its link document and status.");
            return;
        }
        var area = LinkedAreaOf(session);
        lock (area)
        {
            var written = new JsonArray();
            foreach (JsonObject entry in entries.Select(e => e!.DeepClone()))
            {
                // A link said to be loaded must be a version this service holds the upload of.
                if (Text(entry, "status") == "loaded"
                    && !(area.StoredLinks.TryGetValue(Text(entry, "link_document_id")!, out var stored)
                         && stored.VersionStamp == Text(entry, "version_stamp")))
                {
                    entry["status"] = "not_exported";
                    entry["reason"] = "The service holds no upload of this version of the linked model.";
                }
                written.Add(entry);
            }
            area.Registry = new JsonObject { ["entries"] = written };
            Json(context, HttpStatusCode.OK, area.Registry.DeepClone());
        }
    }

    private static string? Text(JsonObject node, string name) =>
        node[name] is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0 ? text : null;

    private sealed class IfcAreaState
    {
        public JsonObject? FamilyLibrary { get; set; }
        public JsonObject? ProjectContext { get; set; }
        public List<DrawingAttempt> Attempts { get; } = [];
        public JsonObject Registry { get; set; } = new() { ["entries"] = new JsonArray() };
        public Dictionary<string, JsonObject> LinkedUploads { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, (string VersionStamp, string UploadId)> StoredLinks { get; } = new(StringComparer.Ordinal);
    }

    private sealed record DrawingAttempt(string Id, string Key, string Digest, JsonObject Drawing)
    {
        public JsonObject? Result { get; set; }
    }
}
