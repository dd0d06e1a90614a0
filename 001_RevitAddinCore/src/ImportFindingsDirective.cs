// The host → add-in `import_findings` directive, and `set_import_offer`.
//
// Each message has a typed payload record, a parse, and a typed result.
//
// `import_findings` switches the findings overlay on or off. If `on` is absent, the overlay is on.
// `on: false` switches it off and carries no points. Otherwise `points` is parsed into
// ImportFindingPoint anchors.
//
// `set_import_offer` tells the pane whether IFC import is available for the active document. Only a
// project document qualifies, and only if it is unbound or bound to the session's project.

using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RevitAddin.Core;

public sealed record ImportFindingsDirectiveRequest(bool On, IReadOnlyList<ImportFindingPoint> Points);

public static class ImportFindingsDirectiveMessage
{
    public static bool TryParse(JsonElement payload, out ImportFindingsDirectiveRequest request, out string? error)
    {
        // The default is off with no points, and it is what a failed parse leaves behind; `on:
        // false` also returns it unchanged.
        request = new ImportFindingsDirectiveRequest(false, Array.Empty<ImportFindingPoint>());
        error = null;
        if (payload.ValueKind != JsonValueKind.Object)
        {
            error = "import_findings requires an '{on, points}' payload object";
            return false;
        }

        var hasOn = payload.TryGetProperty("on", out var onElement);
        if (hasOn)
        {
            var kind = onElement.ValueKind;
            if (kind != JsonValueKind.True && kind != JsonValueKind.False)
            {
                error = "import_findings 'on' must be a boolean";
                return false;
            }
        }

        // This returns before `points` is read, so points sent with `on: false` are ignored and
        // never validated.
        if (hasOn && onElement.ValueKind == JsonValueKind.False)
        {
            return true;
        }

        // With no `points` property the overlay still switches on, with zero anchors.
        IReadOnlyList<ImportFindingPoint> points = Array.Empty<ImportFindingPoint>();
        if (payload.TryGetProperty("points", out var pointsElement))
        {
            // Only an ArgumentException from the point parse becomes a parse error; any other
            // exception propagates to the caller.
            try
            {
                points = ImportFindingPoint.Parse(pointsElement);
            }
            catch (ArgumentException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        request = new ImportFindingsDirectiveRequest(true, points);
        return true;
    }

    public static string BuildResult(bool on, int shown, int unplaceable) =>
        JsonSerializer.Serialize(new { on, shown, unplaceable });

    /// <summary>
    /// `refused` is still written as null when not given, because the default serializer options
    /// keep null members.
    /// </summary>
    public static string StateJson(bool on, int shown, int unplaceable, string? refused = null) =>
        JsonSerializer.Serialize(new { type = "import_findings_state", on, shown, unplaceable, refused });
}

public static class ImportOfferMessage
{
    public const string Kind = "set_import_offer";

    /// <summary>
    /// A stamp whose bound id normalizes to null is refused, even though having no stamp at all is
    /// accepted. Both ids are normalized before an ordinal, case-sensitive comparison.
    /// </summary>
    public static bool IsAvailable(bool isProjectDocument, ProjectBindingData? stamp, string? sessionProjectId)
    {
        if (!isProjectDocument)
        {
            return false;
        }

        if (stamp is null)
        {
            return true;
        }

        var boundProjectId = PaneAttachPolicy.NormalizeStamp(stamp.BoundProjectId);
        return boundProjectId != null
            && string.Equals(boundProjectId, PaneAttachPolicy.NormalizeStamp(sessionProjectId), StringComparison.Ordinal);
    }

    public static string Build(bool available, string? docTitle, bool docIsEmpty) =>
        JsonSerializer.Serialize(new { type = Kind, payload = Payload(available, docTitle, docIsEmpty) });

    public static string BuildPayload(bool available, string? docTitle, bool docIsEmpty) =>
        JsonSerializer.Serialize<object>(Payload(available, docTitle, docIsEmpty));

    /// <summary>
    /// `importSupported` is always true here; whether import is offered is carried only by
    /// `available`.
    /// </summary>
    private static object Payload(bool available, string? docTitle, bool docIsEmpty) =>
        new { available, docTitle, docIsEmpty, importSupported = true };
}
