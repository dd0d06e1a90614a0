using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// Host-agnostic message bridge between the WebView2 frame and host-specific
/// query handlers (Resolves design spec §6, §9.1).
///
/// SECURITY PRECONDITION (spec §9.1): the caller must verify that the
/// message source origin equals the configured service origin BEFORE delivering
/// the message to <see cref="HandleMessage"/>. This class does not re-check origin.
///
/// Wire format:
///   Envelope: { "id": &lt;correlationId&gt;, "kind": &lt;kind&gt;, "payload": &lt;any JSON&gt; }
///   JSON property names are snake_case: id | kind | payload.
///
/// Handlers are registered via <see cref="Register"/>; unknown kinds are
/// silently ignored (reply with no envelope — future-tolerant by design).
/// </summary>
public sealed class HostBridge
{
    // ── Serializer / deserializer ─────────────────────────────────────────

    // snake_case to match the JSON wire format exactly:
    // { "id", "kind", "payload" }
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // ── State ─────────────────────────────────────────────────────────────

    private readonly List<IHostQueryHandler> _handlers = [];

    // ── Registration ──────────────────────────────────────────────────────

    /// <summary>
    /// Registers a host-specific query handler.
    /// Multiple handlers may be registered for different kinds.
    /// </summary>
    /// <param name="handler">The handler to register. Must not be null.</param>
    /// <returns>This instance, for fluent chaining.</returns>
    public HostBridge Register(IHostQueryHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Registration order is dispatch priority: the first handler whose kind matches and whose
        // CanHandle accepts the payload wins. Several handlers may share a kind.
        _handlers.Add(handler);
        return this;
    }

    // ── Core API ──────────────────────────────────────────────────────────

    /// <summary>
    /// Deserialises a JSON string into a <see cref="BridgeEnvelope"/>.
    /// Throws <see cref="JsonException"/>, <see cref="FormatException"/> (or
    /// <see cref="ArgumentException"/>) when the JSON is malformed or missing required fields.
    /// </summary>
    /// <param name="json">Raw JSON text received over the frame channel.</param>
    /// <returns>The decoded envelope.</returns>
    public static BridgeEnvelope Decode(string json)
    {
        // Null or whitespace input fails here with ArgumentException rather than inside the
        // deserialiser.
        if (string.IsNullOrWhiteSpace(json))
            throw new ArgumentException("Bridge message JSON is empty.", nameof(json));

        // The JSON literal null deserialises to a null envelope, which the check below turns into
        // a FormatException.
        var envelope = JsonSerializer.Deserialize<BridgeEnvelope>(json, SerializerOptions);

        // Only id and kind are required to be non-empty. The payload is left as the deserialiser
        // produced it.
        return envelope is null
            ? throw new FormatException("Bridge message decoded to null.")
            : string.IsNullOrEmpty(envelope.Id)
            ? throw new FormatException("Bridge envelope is missing 'id'.")
            : string.IsNullOrEmpty(envelope.Kind)
            ? throw new FormatException("Bridge envelope is missing 'kind'.")
            : envelope;
    }

    /// <summary>
    /// Serialises an envelope to a JSON string ready to send over the frame channel.
    /// </summary>
    /// <param name="envelope">The envelope to encode. Must not be null.</param>
    /// <returns>Compact UTF-8 JSON string.</returns>
    public static string Encode(BridgeEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        // WhenWritingNull omits null-valued properties from the output.
        return JsonSerializer.Serialize(envelope, SerializerOptions);
    }

    /// <summary>
    /// Convenience factory: builds a reply envelope whose kind is always
    /// <c>host_result</c> (the generic "host → frame" kind).
    /// </summary>
    /// <param name="id">Correlation id echoed from the original request.</param>
    /// <param name="payload">Reply payload. Serialised to a <see cref="JsonElement"/>.</param>
    /// <returns>A ready-to-send <see cref="BridgeEnvelope"/>.</returns>
    public static BridgeEnvelope Result(string id, object payload)
    {
        // The reply must echo the request id so the page can match it to its pending waiter.
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentNullException.ThrowIfNull(payload);

        // SnakeCaseLower also renames the reply payload's properties unless they carry an explicit
        // JsonPropertyName. For example, a property ActiveDocumentTitle is written as
        // "active_document_title".
        var element = JsonSerializer.SerializeToElement(payload, SerializerOptions);
        return new BridgeEnvelope(id, "host_result", element);
    }

    /// <summary>
    /// Routes an incoming request envelope through the registered handlers.
    ///
    /// Returns the reply envelope when a handler consumed the request, or
    /// <c>null</c> when no handler matched — which happens for unknown
    /// kinds (future-tolerant silence, spec §J) or for pure-push messages the
    /// host doesn't handle. Envelopes of kind <c>host_result</c> are replies
    /// and are never routed to handlers.
    /// </summary>
    /// <param name="request">The envelope received from the WebView frame.</param>
    /// <returns>
    /// A reply <see cref="BridgeEnvelope"/> when a handler matched,
    /// or <c>null</c> when no handler accepted the message.
    /// </returns>
    public BridgeEnvelope? Dispatch(BridgeEnvelope request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // host_result is a response-kind (spec §9.1). Must never be routed to
        // host handlers, so no handler ever sees one.
        if (request.Kind == "host_result")
            return null;

        foreach (var handler in _handlers)
        {
            // Ordinal and case-sensitive, so "Host_Query" never matches a handler registered for
            // "host_query".
            if (!string.Equals(handler.Kind, request.Kind, StringComparison.Ordinal))
                continue;

            // A handler can decline a payload of its own kind; the loop then tries the next
            // handler registered for that kind.
            if (!handler.CanHandle(request.Payload))
                continue;

            // Only this handler runs. Exceptions from Handle reach the caller, and a null reply
            // payload makes Result throw.
            var replyPayload = handler.Handle(request.Payload);
            return Result(request.Id, replyPayload);
        }

        // No handler consumed this envelope.
        return null;
    }

    /// <summary>
    /// High-level helper: decode JSON text → dispatch to handlers → encode reply
    /// to JSON text.
    ///
    /// Returns the serialised reply JSON, or <c>null</c> when no handler matched.
    /// </summary>
    /// <example>
    /// <code>
    /// var bridge = new HostBridge();
    /// bridge.Register(handler);
    /// webView.CoreWebView2.WebMessageReceived += (_, e) =>
    /// {
    ///     var json  = e.TryGetWebMessageAsString() ?? "";
    ///     var reply = bridge.HandleMessage(json);
    ///     if (reply is not null) webView.CoreWebView2.PostWebMessageAsString(reply);
    /// };
    /// </code>
    /// </example>
    public string? HandleMessage(string json)
    {
        // Decode exceptions are not caught here, so the message handler must catch them.
        var request = Decode(json);
        var reply = Dispatch(request);

        // A null reply means nothing should be posted back to the frame.
        return reply is null ? null : Encode(reply);
    }
}
