namespace RevitAddin.Core;

/// <summary>
/// Writes a file beside where it stands and only replaces it on a complete success.
/// </summary>
public static class LibraryFileWrite
{
    /// <summary>
    /// A file with <paramref name="text"/>, made complete or left as it was. After this
    /// returns, <paramref name="path"/> holds every byte of <paramref name="text"/>.
    /// </summary>
    public static void ReplaceAllText(string path, string text)
    {
        // The folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Beside path on purpose: a move across folders is a copy, so they share a volume.
        // A process id and a guid are per run, so runs do not fight for one file's bytes.
        var tmp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            // Only the temp is written here, so a failure leaves path exactly as it was.
            File.WriteAllText(tmp, text);
            // One rename, so no reader ever sees path torn.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Best effort: the temp beside path would otherwise be left behind.
            RemoveLeftover(tmp);
            // Rethrown so the caller sees the write failure. The settings caller turns an
            // IOException into a failed result.
            throw;
        }
    }

    private static void RemoveLeftover(string temporary)
    {
        // Cleanup swallows only these two kinds, so the original exception is the one rethrown.
        try { File.Delete(temporary); }
        // The temp was never there (the write was what failed), or the file is in use.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
