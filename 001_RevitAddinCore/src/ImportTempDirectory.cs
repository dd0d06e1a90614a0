/*
 * Creates scratch directories named by a fresh GUID under a fixed temp root, and deletes only a
 * path whose parent is that root and whose name parses as a 32-digit GUID.
 */
namespace RevitAddin.Core;

public static class ImportTempDirectory {
    private static string Root => Path.GetFullPath(Path.Combine(Path.GetTempPath(), "FennoRa", "import"));
    public static string CreateNew() {
        string path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
    public static void Delete(string path) {
        string fullPath = Path.GetFullPath(path);
        if (!string.Equals(Path.GetDirectoryName(fullPath), Root, StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParseExact(Path.GetFileName(fullPath), "N", out _))
            throw new InvalidOperationException("The import temporary directory is outside this operation's cleanup scope.");
        // Recursive, so all contents are removed too.
        Directory.Delete(fullPath, true);
    }
}
