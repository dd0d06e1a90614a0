/*
 * Validates a grants frame's JSON text in two passes: key checks on the raw document, then value
 * checks on the deserialized Wire.GrantsFrame. Every rejection reaches the caller as a
 * FormatException, with JSON errors wrapped as the inner exception.
 */
using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>The wire frame event name and parser for the service's grants frame.</summary>
public static class GrantsFrames
{
    public const string EventName = "grants";

    /// <summary>Parses the strict <c>grants</c> frame, including its required nullable fields.</summary>
    public static Wire.GrantsFrame Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        Wire.GrantsFrame frame;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("grants frame must be an object");
            }
            // Presence is checked on the raw element because a missing key and an explicit null
            // both deserialize to null, and the frame must carry the key even when its value is
            // null.
            if (!root.TryGetProperty("addin_payload_sha256", out _))
            {
                throw new FormatException("grants.addin_payload_sha256 is missing");
            }
            if (!root.TryGetProperty("client_update_url", out _))
            {
                throw new FormatException("grants.client_update_url is missing");
            }
            frame = JsonSerializer.Deserialize<Wire.GrantsFrame>(root)
                ?? throw new FormatException("grants frame cannot be null");
        }
        catch (JsonException e)
        {
            // The FormatExceptions thrown above are not JsonExceptions, so they pass through
            // unchanged; only parser and deserializer errors are wrapped here.
            throw new FormatException("Invalid grants frame: " + e.Message, e);
        }

        if (string.IsNullOrWhiteSpace(frame.ServerVersion))
        {
            throw new FormatException("grants.server_version must be a nonempty string");
        }
        if (string.IsNullOrWhiteSpace(frame.ServerRevision))
        {
            throw new FormatException("grants.server_revision must be a nonempty string");
        }
        if (string.IsNullOrWhiteSpace(frame.WireSchemaSha256))
        {
            throw new FormatException("grants.wire_schema_sha256 must be a nonempty string");
        }
        string? digest = frame.AddinPayloadSha256;
        // A null digest passes, but a present one must be exact lowercase hex, so 64 uppercase hex
        // characters are rejected.
        if (digest is not null && !IsLowercaseSha256(digest))
        {
            throw new FormatException("grants.addin_payload_sha256 must be null or 64 lowercase hexadecimal characters");
        }
        return frame;
    }

    private static bool IsLowercaseSha256(string value) =>
        value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
