using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// Decoding of the agent's "accept saved changes" instruction.
/// </summary>
public static class AcceptSavedChangesMessage
{
    /// <summary>
    /// <c>accept_saved_changes</c>'s own <c>documentIncarnation</c>, or null for a message that is not one or has
    /// none.
    /// </summary>
    public static string? DocumentIncarnationOf(string raw)
    {
        // Malformed JSON throws here; only well-formed messages reach the checks below.
        using var document = JsonDocument.Parse(raw);
        JsonElement root = document.RootElement;
        // The type must match exactly and case-sensitively. A documentIncarnation that is not a
        // string gives null instead of throwing.
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("type", out JsonElement type)
            && type.ValueKind == JsonValueKind.String
            && type.GetString() == "accept_saved_changes"
            && root.TryGetProperty("documentIncarnation", out JsonElement incarnation)
            && incarnation.ValueKind == JsonValueKind.String
                ? incarnation.GetString()
                : null;
    }
}
