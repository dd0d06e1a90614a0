namespace RevitAddin.Core;

// One folder root the library lends from, with the place name it is listed under.
public sealed record LibraryRoot(string Folder, string PlaceName)
{
    private static readonly char[] Separators = ['\\', '/'];

    public string DisplayName => DisplayNameOf(Folder, PlaceName);

    // A place with no name is listed by its folder's last component.
    public static string DisplayNameOf(string folder, string placeName)
    {
        if (!string.IsNullOrWhiteSpace(placeName))
        {
            return placeName.Trim();
        }
        string trimmed = folder.TrimEnd(Separators);
        // "C:\Lib\Doors\" gives "Doors". With no separator, LastIndexOfAny is -1 and the whole
        // string is kept.
        return trimmed[(trimmed.LastIndexOfAny(Separators) + 1)..];
    }
}
