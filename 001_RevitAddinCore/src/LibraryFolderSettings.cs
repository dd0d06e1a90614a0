using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// User-configured extra family library folders for the add-in, read from a small
/// JSON file: <c>{"folders": ["D:\LocalFamilies", ...]}</c>.
/// </summary>
/// <remarks>
/// The absent file is a normal state with no folders and no diagnostic; an unreadable
/// file is one warned line and no folders.
/// </remarks>
public sealed class LibraryFolderSettings
{
    private readonly string _filePath;
    private readonly Action<string> _warn;

    public LibraryFolderSettings(string filePath, Action<string> warn)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        _filePath = filePath;
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    }

    /// <summary>
    /// This is a per-user file under the roaming application data folder.
    /// </summary>
    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FennoRa", "revit-addin", "family-libraries.json");

    /// <summary>The user's folders, each named by an absolute path; empty when there
    /// are none. A bad file is logged, never thrown.</summary>
    public IReadOnlyList<string> Load()
    {
        var (folders, damaged) = Read();
        if (damaged is not null) _warn(damaged);
        // An absent file gives an empty list and no warning.
        return folders ?? [];
    }

    /// <summary>
    /// Remembers one more folder, normalized, so a folder the user has added is still
    /// scanned next time. The same folder twice, named differently in case, is one folder.
    /// </summary>
    /// <returns>true when the folder was not there before; false when it was.</returns>
    /// <exception cref="InvalidDataException">The file could not be read, so it is not
    /// rewritten.</exception>
    public bool Add(string folder)
    {
        ArgumentException.ThrowIfNullOrEmpty(folder);
        // The file is read again on each call, so edits made since Load are kept.
        var (existing, damaged) = Read();
        // Rewriting over what could not be read would lose the user's folders.
        if (damaged is not null) throw new InvalidDataException(damaged);
        var normalized = Normalize(folder);
        var folders = existing ?? [];
        // The comparison ignores case, so the spelling stored first is kept.
        if (folders.Contains(normalized, StringComparer.OrdinalIgnoreCase)) return false;
        // The existing entries come back from Read already normalized and deduplicated, so the
        // file is written back in that form.
        folders.Add(normalized);
        // The atomic write leaves the old file if saving fails. Its exception reaches the caller.
        LibraryFileWrite.ReplaceAllText(_filePath, JsonSerializer.Serialize(new LibraryFolderSettingsFile(folders)));
        return true;
    }

    /// <summary>
    /// The same normalization every read path applies, so a stored folder and a
    /// request's folder are compared as the set the user meant.
    /// </summary>
    internal static string Normalize(string folder) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    private (List<string>? Folders, string? Damaged) Read()
    {
        // A missing file is (null, null): no folders and nothing to warn about.
        if (!File.Exists(_filePath)) return (null, null);
        try
        {
            var data = JsonSerializer.Deserialize<LibraryFolderSettingsFile>(File.ReadAllText(_filePath));
            // The JSON text "null", or an object without "folders", counts as damaged, so Add will
            // not overwrite it.
            if (data?.Folders is null)
                return (null, $"{_filePath} has no \"folders\" list; no extra family library folders are used.");
            // Normalized so a folder is compared however the user spelled it; a duplicate
            // is collapsed, not scanned twice.
            return (data.Folders
                // A blank name counts as no folder.
                .Where(folder => !string.IsNullOrWhiteSpace(folder))
                .Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or NotSupportedException)
        {
            // One stored entry that Path.GetFullPath rejects throws ArgumentException or
            // NotSupportedException. That makes the whole file unreadable, so no folders are used.
            return (null, $"{_filePath} could not be read ({e.Message}); no extra family library folders are used.");
        }
    }
}

/// <summary>
/// The family-libraries settings file's own shape.
/// </summary>
public sealed record LibraryFolderSettingsFile(
    [property: JsonPropertyName("folders")] List<string>? Folders);
