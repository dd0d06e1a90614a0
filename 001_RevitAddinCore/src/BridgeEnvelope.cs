/*
 * Immutable message record whose three properties serialize as JSON "id", "kind" and "payload",
 * with the payload kept as an unparsed JsonElement.
 */
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Text.Json;

namespace RevitAddin.Core;

public sealed record BridgeEnvelope(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("kind")] string Kind,
    [property: System.Text.Json.Serialization.JsonPropertyName("payload")] JsonElement Payload);
