using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Loader;
using Serilog;

namespace RevitAddin;

/// <summary>The family libraries: the index the session reads and the Add Family Library button.</summary>
public sealed partial class App
{
    /// <summary>The families found in the user's library folders; null while libraries are off.</summary>
    public static LibraryIndexBuilder? FamilyLibraryIndex { get; internal set; }

    /// <summary>The newest pane's post of a library-folder result; null while no pane listens.</summary>
    public static Action<string>? PostLibraryFolderResultToWidget { get; set; }

    static partial void BindFamilyLibraryCommands(Dictionary<RibbonButton, IExternalCommand> commands) =>
        commands[RibbonButton.AddFamilyLibrary] = new AddFamilyLibraryCommand();

    /// <summary>
    /// Adds a library folder: <paramref name="folder"/>, or the one the user picks when null. The
    /// folder is remembered, the libraries are read again, and each result goes to the pane.
    /// </summary>
    public static Task AddFamilyLibraryFolder(string? folder)
    {
        var folders = new LibraryFolderSettings(
            LibraryFolderSettings.DefaultPath(), warning => Log.Warning("[family-libraries] {Warning}", warning));
        return LibraryFolderRequest.Handle(
            FamilyLibraryIndex,
            folders,
            () => folder ?? PickLibraryFolder(),
            result =>
            {
                PostLibraryFolderResultToWidget?.Invoke(result.Json);
                if (result.FinalText is { } text) Log.Information("[family-libraries] {Result}", text);
            },
            (library, ex) => Log.Error(ex, "[family-libraries] {Library} could not be added", library));
    }

    /// <summary>The OS folder dialog, owned by Revit's window; null when the user cancels.</summary>
    private static string? PickLibraryFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Add a Revit family library folder" };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
