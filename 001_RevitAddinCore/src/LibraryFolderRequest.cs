using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// The Add family library action as its own message: the user picks a folder, it is
/// remembered, the library is rebuilt, and the reply says what came of that.
/// </summary>
/// <remarks>
/// The pick is the host's (an OS folder dialog), so it arrives as a delegate that returns
/// null for a cancel and the folder otherwise.
/// </remarks>
public static class LibraryFolderRequest
{
    /// <summary>The message kind.</summary>
    public const string Kind = "library_folder_request";

    /// <summary>The result the add-in sends back.</summary>
    public const string ResultType = "library_folder_result";

    /// <summary>
    /// Posts one result for disabled, canceled or a save failure. Otherwise it posts twice: at once
    /// with no count, then with the count or a failure after the rebuild.
    /// </summary>
    public static async Task Handle(
        LibraryIndexBuilder? libraries, LibraryFolderSettings folders,
        Func<string?> pickFolder, Action<LibraryFolderResult> post, Action<string, Exception> failed)
    {
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(pickFolder);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(failed);

        if (libraries is null)
        {
            // No library builder: family libraries are turned off.
            post(new LibraryFolderResult("disabled", null, null));
            return;
        }

        var folder = pickFolder();
        // Null and an empty string both count as a cancel.
        if (folder is not { Length: > 0 })
        {
            // A message is always an answer, so a cancel is a sent result and not silence.
            post(new LibraryFolderResult("canceled", null, null));
            return;
        }

        // The name is taken before saving, so a failed save can still name the folder.
        var library = LibraryRoot.DisplayNameOf(folder, null);
        bool added;
        // InvalidDataException means the settings file could not be read. Add leaves it unwritten,
        // and it is reported as failed.
        try { added = folders.Add(folder); }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            failed(library, e);
            post(new LibraryFolderResult("failed", library, null,
                "the list of your library folders could not be saved"));
            return;
        }

        // An already-known folder still triggers a rebuild, and the reply keeps its status.
        var status = added ? "added" : "already_added";
        // Answer now; the rebuild below reads every family in every library folder.
        post(new LibraryFolderResult(status, library, null));
        // ConfigureAwait(false) means the second post may run off the caller's thread, so post
        // must allow that.
        var published = await libraries.Rebuild().ConfigureAwait(false);
        post(published
            ? new LibraryFolderResult(status, library, libraries.Current.FamilyCountIn(folder))
            // A failed rebuild keeps the families found before.
            : new LibraryFolderResult("failed", library, null,
                "the libraries could not be read, so Lanlafen AI keeps the families it found before"));
    }
}

/// <summary>How a library folder request came out, and what the answer says about it.</summary>
public sealed record LibraryFolderResult(string Status, string? Library, int? Families, string? Reason = null)
{
    /// <summary>The wire reply: one JSON object.</summary>
    public string Json => JsonSerializer.Serialize(
        new
        {
            type = LibraryFolderRequest.ResultType,
            status = Status,
            library = Library,
            families = Families,
            reason = Reason
        });

    /// <summary>
    /// The sentence shown after the pick, or null when there is nothing to say.
    /// </summary>
    public string? FinalText
    {
        get
        {
            var name = string.IsNullOrEmpty(Library) ? "the folder" : Library;
            switch (Status)
            {
                // With no count, which is the immediate first post, this case does not match and
                // the text is null. For example "already_added", Library "Lib", 3 families gives
                // "Lib is already one of your libraries. Found 3 families in Lib."
                case "added" or "already_added" when Families is { } families:
                    var already = Status == "already_added" ? $"{name} is already one of your libraries. " : "";
                    return already + (families switch
                    {
                        0 => $"No Revit families found in {name}.",
                        1 => $"Found 1 family in {name}.",
                        _ => $"Found {families} families in {name}."
                    });
                // This must stay ahead of the bare "failed" case, or the reason would never be
                // shown.
                case "failed" when Reason is not null:
                    return $"Lanlafen AI could not add {name}: {Reason}.";
                case "failed":
                    return $"Lanlafen AI could not add {name}.";
                case "disabled":
                    return "Family libraries are turned off in this Revit add-in.";
            }
            // "canceled" and any unknown status also end here.
            return null;
        }
    }
}
