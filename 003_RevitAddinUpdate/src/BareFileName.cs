namespace RevitAddin.Update;

/// <summary>
/// A bare file name: one path segment, with no directory, no drive and no rooting, so
/// combining it with a directory can only ever name a file directly inside that directory.
/// </summary>
internal static class BareFileName
{
    internal static bool IsBare(string? name)
    {
        // Empty, "." and ".." are not file names.
        if (string.IsNullOrWhiteSpace(name) || name is "." or "..")
        {
            return false;
        }

        // Both separators are refused on every platform, as are a drive colon and the characters
        // no file system accepts, so the answer does not depend on where the check runs.
        return name.IndexOfAny(['/', '\\', ':']) < 0
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && !Path.IsPathRooted(name)
            && string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal);
    }
}
