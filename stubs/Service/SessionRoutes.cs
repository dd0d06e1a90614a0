// Stand-in for the product's web service: the add-in's session routes (sessions, events and their SSE stream with the grants frame, feedback, uploads, host-document claims, bindings), kept in memory and in a folder.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RevitAddin.Stubs.Service;

/// <summary>
/// The service's side of an add-in session. A session is opened (<c>POST /sessions</c>, what the
/// pane's page does at sign-in) and answers with its id and bearer token; every route under
/// <c>/sessions/{id}/</c> needs that token.
/// <list type="bullet">
/// <item><c>POST /sessions/{id}/events</c>: stores the event (<c>{"event":{…}}</c>), answers its id,
/// and announces <c>model_updated</c> on the session's stream; a person's edit batch is taken into the
/// session's model and answered with its receipt.</item>
/// <item><c>GET /sessions/{id}/events/stream</c>: server-sent events. Each connection opens with the
/// <c>grants</c> frame (the payload the service serves now among them), then every stored event after
/// <c>Last-Event-ID</c>, then new ones as they arrive; a comment line keeps an idle stream alive.</item>
/// <item><c>POST /sessions/{id}/feedback</c>: files the report (message, diagnostics, screenshot) under
/// <c>feedback/</c> and answers its reference; an empty message is refused (422), a report over the
/// size limit too (413).</item>
/// <item><c>POST /sessions/{id}/uploads</c> then <c>PUT /uploads/{id}</c>: an upload is announced with
/// its size and sha256, and the bytes put are kept only when they match.</item>
/// <item><c>POST /projects/{id}/host-documents</c>, <c>POST /host-documents/release</c>: one file
/// holds a project's design; another file's claim is refused (409, naming the holder's path) until
/// the holder releases it.</item>
/// <item><c>GET /projects/{id}/bindings</c>: the element bindings the project's events reported.</item>
/// </list>
/// </summary>
public sealed partial class SessionRoutes : IServiceRoutes, IDisposable
{
    /// <summary>The wire schema this service speaks; the add-in synchronizes only with a match.</summary>
    public const string DefaultWireSchemaSha256 = "2362f1ad8363da94f688843c58a40986d2512952672fbd48d8bfcc4e5bbc27d4";

    /// <summary>The largest feedback report the service files (the add-in fits its screenshot under it).</summary>
    public const int FeedbackMaxBytes = 4_000_000;

    private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(15);

    private readonly string _folder;
    private readonly Func<string?> _servedPayloadSha256;
    private readonly string _wireSchemaSha256;
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Upload> _uploads = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Claim> _claims = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stopping = new();

    public SessionRoutes(string folder, Func<string?> servedPayloadSha256, string? wireSchemaSha256 = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        _folder = Path.GetFullPath(folder);
        _servedPayloadSha256 = servedPayloadSha256 ?? throw new ArgumentNullException(nameof(servedPayloadSha256));
        _wireSchemaSha256 = string.IsNullOrWhiteSpace(wireSchemaSha256) ? DefaultWireSchemaSha256 : wireSchemaSha256;
    }

    /// <summary>The service's own address, for the upload URLs it hands out; set by the host's owner.</summary>
    public Uri? BaseAddress { get; set; }

    /// <summary>Opens a session as the sign-in page does: its id and bearer token.</summary>
    public (string SessionId, string SessionToken) OpenSession(string? projectId)
    {
        var session = new Session(NewId("s"), NewId("t"), projectId);
        _sessions[session.Id] = session;
        return (session.Id, session.Token);
    }

    /// <summary>The events a session has stored, in order: (id, JSON of the event).</summary>
    public IReadOnlyList<(long Id, string Json)> EventsOf(string sessionId)
    {
        var session = _sessions[sessionId];
        lock (session.Sync) return session.Events.ToList();
    }

    /// <summary>The feedback folder: one <c>{reference}.json</c> per filed report, and its <c>.png</c> screenshot.</summary>
    public string FeedbackFolder => Path.Combine(_folder, "feedback");

    public bool TryHandle(HttpListenerContext context, string path)
    {
        var segments = path.Trim('/').Split('/');
        var method = context.Request.HttpMethod;
        switch (segments)
        {
            case ["sessions"] when method == "POST":
                Create(context);
                return true;
            case ["uploads", var uploadId] when method == "PUT":
                Put(context, uploadId);
                return true;
            case ["projects", var projectId, "host-documents"] when method == "POST":
                if (Authorized(context, null)) ClaimHostDocument(context, projectId);
                return true;
            case ["host-documents", "release"] when method == "POST":
                if (Authorized(context, null)) Release(context);
                return true;
            case ["projects", var projectId, "bindings"] when method == "GET":
                if (Authorized(context, null)) Bindings(context, projectId);
                return true;
            case ["sessions", var sessionId, .. var rest]:
                if (!_sessions.TryGetValue(sessionId, out var session))
                {
                    Respond.Text(context, HttpStatusCode.NotFound, $"No session {sessionId}.");
                    return true;
                }
                if (!Authorized(context, session)) return true;
                switch (rest)
                {
                    case ["events"] when method == "POST": PostEvent(context, session); break;
                    case ["events", "stream"] when method == "GET": Stream(context, session); break;
                    case ["feedback"] when method == "POST": Feedback(context, session); break;
                    case ["uploads"] when method == "POST": AnnounceUpload(context, session); break;
                    case [] when method == "GET": State(context, session); break;
                    case ["model"] when method == "GET": GetModel(context, session); break;
                    case ["model"] when method == "PUT": PutModel(context, session); break;
                    case ["import"] when method == "POST": Import(context, session); break;
                    case ["project", "context"] when method == "GET": ProjectContext(context, session); break;
                    case ["operations", var operationId] when method == "GET": Operation(context, session, operationId); break;
                    case ["family-library"] when method == "POST": PostFamilyLibrary(context, session); break;
                    case ["native-drawings", "permits"] when method == "POST": PermitNativeDrawing(context, session); break;
                    case ["native-drawings", "attempts", var attemptId] when method == "POST": CompleteNativeDrawing(context, session, attemptId); break;
                    case ["project", "context"] when method == "POST": PostProjectContext(context, session); break;
                    case ["linked-context"] when method == "GET": GetLinkedContext(context, session); break;
                    case ["linked-context"] when method == "PUT": PutLinkedContext(context, session); break;
                    case ["linked-context", "uploads"] when method == "POST": AnnounceLinkedUpload(context, session); break;
                    case ["linked-context", "uploads", var linkedUploadId] when method == "POST": TakeLinkedUpload(context, session, linkedUploadId); break;
                    default: Respond.Text(context, HttpStatusCode.NotFound, $"No session route {method} {path}."); break;
                }
                return true;
            default:
                return false;
        }
    }

    private void Create(HttpListenerContext context)
    {
        var body = ReadJson(context) as JsonObject;
        var (id, token) = OpenSession(body?["project_id"]?.GetValue<string>());
        Json(context, HttpStatusCode.Created, new JsonObject
        {
            ["session_id"] = id,
            ["session_token"] = token,
            ["project_id"] = _sessions[id].ProjectId,
        });
    }

    private void PostEvent(HttpListenerContext context, Session session)
    {
        if (ReadJson(context) is not JsonObject { } body || body["event"] is not JsonObject sessionEvent || sessionEvent["type"] is null)
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "An event needs {\"event\": {\"type\": …}}.");
            return;
        }
        var id = AddEvent(session, sessionEvent);
        var answer = new JsonObject
        {
            ["event_id"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["message"] = $"event {sessionEvent["type"]} accepted",
        };
        if (Text(sessionEvent, "type") == "HumanEditBatch" && TakeHumanEdits(session, sessionEvent, context.Request.Headers["Idempotency-Key"]) is { } receipt)
            answer["receipt"] = receipt;
        Json(context, HttpStatusCode.Accepted, answer);
    }

    /// <summary>Stores one event of the session and wakes its streams; answers the event's id.</summary>
    private static long AddEvent(Session session, JsonObject sessionEvent)
    {
        lock (session.Sync)
        {
            long id = session.Events.Count + 1;
            session.Events.Add((id, sessionEvent.ToJsonString()));
            Monitor.PulseAll(session.Sync);
            return id;
        }
    }

    /// <summary>
    /// The session's stream, written until the client goes away or the service stops: the grants
    /// frame first, then each event after the one the client last saw, each as <c>model_updated</c>.
    /// </summary>
    private void Stream(HttpListenerContext context, Session session)
    {
        var response = context.Response;
        response.StatusCode = (int)HttpStatusCode.OK;
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        response.Headers["Cache-Control"] = "no-cache";
        var output = response.OutputStream;
        long.TryParse(context.Request.Headers["Last-Event-ID"], out var seen);
        try
        {
            Write(output, $"event: grants\ndata: {GrantsFrame().ToJsonString()}\n\n");
            while (!_stopping.IsCancellationRequested)
            {
                List<(long Id, string Json)> next;
                lock (session.Sync)
                {
                    next = session.Events.Where(e => e.Id > seen).ToList();
                    if (next.Count == 0)
                    {
                        Monitor.Wait(session.Sync, KeepAlive);
                        next = session.Events.Where(e => e.Id > seen).ToList();
                    }
                }
                if (next.Count == 0)
                {
                    Write(output, ": keep-alive\n\n");
                    continue;
                }
                foreach (var (id, _) in next)
                {
                    Write(output, $"id: {id}\nevent: model_updated\ndata: {{\"event_id\":\"{id}\"}}\n\n");
                    seen = id;
                }
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The client went away: its stream ends here.
        }
    }

    private JsonObject GrantsFrame() => new()
    {
        ["server_version"] = "stand-in",
        ["server_revision"] = "local",
        ["wire_schema_sha256"] = _wireSchemaSha256,
        ["addin_payload_sha256"] = _servedPayloadSha256(),
        ["client_update_url"] = BaseAddress is { } origin ? new Uri(origin, "installers/").AbsoluteUri : null,
        ["buy_credits_url"] = null,
        ["attachment_extensions"] = new JsonArray("ifc", "png", "jpg", "pdf"),
        ["attachment_max_bytes"] = FeedbackMaxBytes,
        ["benchmark_capture"] = false,
        ["default_effort"] = "medium",
        ["ifc_preview"] = false,
        ["max_effort"] = "high",
        ["max_view"] = "full",
        ["speaks_dsl"] = false,
        ["storage_is_ephemeral"] = true,
        ["support_contact"] = "support@localhost",
        ["user_facing_model_history"] = false,
    };

    private void Feedback(HttpListenerContext context, Session session)
    {
        if (context.Request.ContentLength64 > FeedbackMaxBytes)
        {
            Problem(context, HttpStatusCode.RequestEntityTooLarge, $"A report is at most {FeedbackMaxBytes} bytes.");
            return;
        }
        if (ReadJson(context) is not JsonObject body)
        {
            Problem(context, HttpStatusCode.BadRequest, "The report is not a JSON object.");
            return;
        }
        var message = body["message"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(message))
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "The message is empty.");
            return;
        }
        byte[]? screenshot = null;
        if (body["screenshot_png_base64"]?.GetValue<string>() is { } encoded)
        {
            try
            {
                screenshot = Convert.FromBase64String(encoded);
            }
            catch (FormatException)
            {
                Problem(context, HttpStatusCode.UnprocessableEntity, "The screenshot is not base64.");
                return;
            }
            body.Remove("screenshot_png_base64");
        }
        var reference = NewId("fb");
        body["feedback_id"] = reference;
        body["session_id"] = session.Id;
        body["project_id"] = session.ProjectId;
        body["screenshot_bytes"] = screenshot?.Length ?? 0;
        Directory.CreateDirectory(FeedbackFolder);
        File.WriteAllText(Path.Combine(FeedbackFolder, reference + ".json"), body.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        if (screenshot is not null) File.WriteAllBytes(Path.Combine(FeedbackFolder, reference + ".png"), screenshot);
        Json(context, HttpStatusCode.Created, new JsonObject
        {
            ["feedback_id"] = reference,
            ["expires_at"] = DateTimeOffset.UtcNow.AddDays(90).ToString("O"),
        });
    }

    private void AnnounceUpload(HttpListenerContext context, Session session)
    {
        if (ReadJson(context) is not JsonObject body
            || body["sha256"]?.GetValue<string>() is not { Length: 64 } sha256
            || body["size"]?.GetValue<long>() is not { } size || size < 0)
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "An upload needs its sha256 and size.");
            return;
        }
        var id = NewId("u");
        _uploads[id] = new Upload(session.Id, sha256, size);
        var url = new Uri(BaseAddress ?? new Uri("http://127.0.0.1/"), $"uploads/{id}");
        Json(context, HttpStatusCode.Created, new JsonObject
        {
            ["transport"] = "object_ref",
            ["upload_url"] = url.AbsoluteUri,
            ["upload_headers"] = new JsonObject { ["Content-Type"] = "application/gzip" },
            ["uploaded"] = false,
        });
    }

    private void Put(HttpListenerContext context, string uploadId)
    {
        if (!_uploads.TryGetValue(uploadId, out var upload))
        {
            Respond.Text(context, HttpStatusCode.NotFound, $"No upload {uploadId}.");
            return;
        }
        using var buffer = new MemoryStream();
        context.Request.InputStream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        if (Mismatch(bytes, upload.Sha256, upload.Size) is { } mismatch)
        {
            Respond.Text(context, HttpStatusCode.BadRequest, $"The bytes put {mismatch}.");
            return;
        }
        var uploads = Path.Combine(_folder, "uploads");
        Directory.CreateDirectory(uploads);
        File.WriteAllBytes(Path.Combine(uploads, uploadId + ".gz"), bytes);
        Respond.Text(context, HttpStatusCode.OK, "stored");
    }

    /// <summary>Null when the bytes are the declared size and sha256; else how they differ.</summary>
    private static string? Mismatch(byte[] bytes, string sha256, long size)
    {
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return bytes.LongLength == size && string.Equals(sha, sha256, StringComparison.OrdinalIgnoreCase)
            ? null
            : $"({bytes.LongLength}, {sha}) are not the ones declared ({size}, {sha256})";
    }

    private void ClaimHostDocument(HttpListenerContext context, string projectId)
    {
        if (ReadJson(context) is not JsonObject body || body["document_id"]?.GetValue<string>() is not { Length: > 0 } documentId)
        {
            Problem(context, HttpStatusCode.UnprocessableEntity, "A claim needs its document_id.");
            return;
        }
        var path = body["path"]?.GetValue<string>();
        lock (_claims)
        {
            if (_claims.TryGetValue(projectId, out var held) && !string.Equals(held.DocumentId, documentId, StringComparison.Ordinal))
            {
                Json(context, HttpStatusCode.Conflict, new JsonObject
                {
                    ["title"] = "Conflict",
                    ["status"] = 409,
                    ["detail"] = "Another file holds this project's design.",
                    ["claimed_path"] = held.Path,
                });
                return;
            }
            var outcome = held is null ? "claimed" : "reclaimed";
            _claims[projectId] = new Claim(documentId, path ?? held?.Path);
            Json(context, HttpStatusCode.OK, new JsonObject { ["outcome"] = outcome, ["provisional"] = path is null });
        }
    }

    private void Release(HttpListenerContext context)
    {
        var body = ReadJson(context) as JsonObject;
        var projectId = body?["project_id"]?.GetValue<string>();
        var documentId = body?["document_id"]?.GetValue<string>();
        var path = body?["path"]?.GetValue<string>();
        bool released;
        lock (_claims)
        {
            released = projectId is not null && _claims.TryGetValue(projectId, out var held)
                && string.Equals(held.DocumentId, documentId, StringComparison.Ordinal)
                && (path is null || held.Path is null || string.Equals(held.Path, path, StringComparison.OrdinalIgnoreCase))
                && _claims.Remove(projectId);
        }
        Json(context, HttpStatusCode.OK, new JsonObject { ["released"] = released });
    }

    /// <summary>
    /// The last binding each element key was reported with, from the events of the project's
    /// sessions that carry <c>element_key</c>; field owners stay empty (no one else edits here).
    /// </summary>
    private void Bindings(HttpListenerContext context, string projectId)
    {
        var lastKnown = new JsonObject();
        foreach (var session in _sessions.Values.Where(s => s.ProjectId == projectId))
        {
            lock (session.Sync)
            {
                foreach (var (_, json) in session.Events)
                {
                    if (JsonNode.Parse(json) is JsonObject e && e["element_key"]?.GetValue<string>() is { } key)
                        lastKnown[key] = e.DeepClone();
                }
            }
        }
        Json(context, HttpStatusCode.OK, new JsonObject { ["field_owner_map"] = new JsonObject(), ["last_known"] = lastKnown });
    }

    private bool Authorized(HttpListenerContext context, Session? session)
    {
        var header = context.Request.Headers["Authorization"];
        var token = header is not null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : "";
        var known = session is null
            ? _sessions.Values.Any(s => string.Equals(s.Token, token, StringComparison.Ordinal))
            : string.Equals(session.Token, token, StringComparison.Ordinal);
        if (known) return true;
        context.Response.AddHeader("WWW-Authenticate", "Bearer");
        Problem(context, HttpStatusCode.Unauthorized, "A session's bearer token is required.");
        return false;
    }

    private static JsonNode? ReadJson(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        try
        {
            return text.Length == 0 ? null : JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void Json(HttpListenerContext context, HttpStatusCode status, JsonNode body) =>
        Respond.Bytes(context, status, "application/json", Encoding.UTF8.GetBytes(body.ToJsonString()));

    private static void Problem(HttpListenerContext context, HttpStatusCode status, string detail) =>
        Respond.Bytes(context, status, "application/problem+json", Encoding.UTF8.GetBytes(
            new JsonObject { ["title"] = status.ToString(), ["status"] = (int)status, ["detail"] = detail }.ToJsonString()));

    private static void Write(Stream output, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        output.Write(bytes, 0, bytes.Length);
        output.Flush();
    }

    private static string NewId(string prefix) => prefix + "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    /// <summary>Ends every open stream; the listener's owner disposes this before the listener.</summary>
    public void Dispose()
    {
        _stopping.Cancel();
        foreach (var session in _sessions.Values)
        {
            lock (session.Sync) Monitor.PulseAll(session.Sync);
        }
    }

    private sealed record Session(string Id, string Token, string? ProjectId)
    {
        public object Sync { get; } = new();
        public List<(long Id, string Json)> Events { get; } = [];
    }

    private sealed record Upload(string SessionId, string Sha256, long Size);

    private sealed record Claim(string DocumentId, string? Path);
}
