/*
 * Validates the JSON payload of a source-fidelity overlay directive and turns it into an on/off
 * flag plus the strokes to draw. TryParse rejects anything that is not an object or whose 'on' is
 * not a boolean, and hands 'views' to SourceFidelityStroke.Parse, turning that method's
 * ArgumentException messages into the returned error. BuildResult and StateJson serialize the on
 * flag and the missing/extra counts back to JSON.
 */
using System.Text.Json;

namespace RevitAddin.Core;

public sealed record SourceFidelityOverlayDirectiveRequest(
    bool On,
    IReadOnlyList<SourceFidelityStroke> Strokes);

public static class SourceFidelityOverlayDirectiveMessage
{
    public static bool TryParse(
        JsonElement payload,
        out SourceFidelityOverlayDirectiveRequest request,
        out string? error)
    {
        // The out values get an "off, no strokes" default so that they are assigned on every early
        // false return.
        request = new SourceFidelityOverlayDirectiveRequest(false, []);
        error = null;
        if (payload.ValueKind != JsonValueKind.Object) {
            error = "source_fidelity_overlay requires an '{on, views}' payload object";
            return false;
        }
        IReadOnlyList<SourceFidelityStroke> strokes = [];
        if (payload.TryGetProperty("on", out var onProp)
            && onProp.ValueKind is not JsonValueKind.True and not JsonValueKind.False) {
            error = "source_fidelity_overlay 'on' must be a boolean";
            return false;
        }
        var on = !payload.TryGetProperty("on", out onProp) || onProp.ValueKind == JsonValueKind.True;
        // Views are skipped entirely when 'on' is false, so an off request with malformed 'views'
        // still succeeds with an empty stroke list.
        if (on && payload.TryGetProperty("views", out var viewsProp)) {
            try { strokes = SourceFidelityStroke.Parse(viewsProp); }
            catch (ArgumentException ex) { error = ex.Message; return false; }
        }
        request = new SourceFidelityOverlayDirectiveRequest(on, strokes);
        return true;
    }

    public static string BuildResult(bool on, int missing, int extra)
        => JsonSerializer.Serialize(new { on, missing, extra });

    /// The wire state-truth body an agent reads back (→ overlay status).
    public static string StateJson(bool on, int missing, int extra, string? refused = null)
        => JsonSerializer.Serialize(new
        {
            kind = "source_fidelity_overlay_state",
            on, missing, extra, refused,
        });
}
