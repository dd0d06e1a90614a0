using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// What a <c>open_project_request</c> carries, and the pure decisions behind it.
///
/// Nothing here touches Revit or the transport, so the whole flow is reproducible
/// without either.
/// </summary>
public static class OpenProjectRequest
{
    /// <summary>The event kind the server sends.</summary>
    public const string Kind = "open_project_request";

    /// <summary>
    /// Returns null when the payload is not an object, lacks "projectId", or carries it as a
    /// non-string such as a number. The property lookup is case-sensitive.
    /// </summary>
    public static string? ProjectIdWire(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("projectId", out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Same rules as ProjectIdWire, for "projectName".
    /// </summary>
    public static string? ProjectNameWire(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("projectName", out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>The file name suggested when the project name gives no usable one.</summary>
    public const string FallbackFileName = "Lanlafen AI project.rvt";

    public static string SuggestedFileName(string projectName)
    {
        // A project name can carry characters a Windows file name cannot, and the suggested
        // name is only a suggestion: the operator can rename the file in the dialog.
        var cleaned = new string((projectName ?? string.Empty).Select(c =>
            char.IsControl(c) || @"<>:""/\|?*".Contains(c) ? ' ' : c).ToArray());
        // Runs of spaces collapse to one, and leading or trailing spaces and dots are trimmed. For
        // example, "a<b>  c." becomes "a b c".
        var collapsed = string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '.');

        // NTFS strips trailing dots and spaces, so trim them after truncating too; otherwise a cut at
        // the character cap can reintroduce the trailing dot this method removed.
        if (collapsed.Length > 120)
        {
            // The 120-character cap leaves the full name, with ".rvt", at no more than 124
            // characters.
            collapsed = collapsed[..120].TrimEnd(' ', '.');
        }

        // A project name can still be a reserved device name after sanitising: it has
        // no reserved characters, so "COM1", "lpt9" and "CON" pass every check above.
        // The base comparison is case-insensitive and ignores an extension.
        var device = collapsed.Split('.')[0].ToUpperInvariant();
        // "com1.backup" checks "COM1" and is reserved. "COM10" has five characters and passes.
        var reserved = device is "CON" or "PRN" or "AUX" or "NUL"
            || (device.Length == 4
                && (device.StartsWith("COM", StringComparison.Ordinal) || device.StartsWith("LPT", StringComparison.Ordinal))
                && char.IsDigit(device[3]));

        // A name that cleans to nothing, such as "???" or "...", gets the fallback, as does a null
        // name.
        return collapsed.Length == 0 || reserved ? FallbackFileName : collapsed + ".rvt";
    }

    /// <summary>
    /// The project the request names, validated at the boundary. A request that names
    /// no project is refused.
    /// </summary>
    public static string Parse(string? projectIdWire) =>
        PaneAttachPolicy.NormalizeStamp(projectIdWire)
        ?? throw new InvalidOperationException(
            "Lanlafen AI did not receive which project to open, so no Revit project was created. "
            + "Update the Lanlafen AI add-in, then try again.");

    /// <summary>
    /// Refusal text for a Revit install whose default template cannot be found, naming
    /// the path in Revit's Options (File Locations) when there is one.
    /// </summary>
    public static string NoDefaultTemplate(string? templatePath) =>
        !string.IsNullOrWhiteSpace(templatePath)
            ? $"Revit's default project template '{templatePath}' was not found, so Lanlafen AI could not "
              + "create a project to open. Fix it in Revit's Options (File Locations), then try again."
            : "Revit has no default project template, so Lanlafen AI could not create a project to open. "
              + "Set one in Revit's Options (File Locations), then try again.";
}
