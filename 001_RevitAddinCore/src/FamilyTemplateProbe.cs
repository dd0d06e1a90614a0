namespace RevitAddin.Core;

/// <summary>
/// Where to look for a family template.
/// </summary>
public static class FamilyTemplateProbe
{
    /// <summary>
    /// The empty entry makes Path.Combine return the root itself, so each root is probed before its
    /// subfolders.
    /// </summary>
    private static readonly string[] _subDirs = { "", "English", "English-Imperial" };

    /// <summary>
    /// The searched order is baseDir, baseDir/English, baseDir/English-Imperial, then
    /// those joined against the parent directory.
    /// </summary>
    public static IReadOnlyList<string> CandidatePaths(string baseDir, IReadOnlyList<string> fileNames)
    {
        // A null or empty baseDir yields no roots and so an empty list.
        var roots = new List<string>();
        if (!string.IsNullOrEmpty(baseDir))
        {
            roots.Add(baseDir);
            var parent = Directory.GetParent(baseDir)?.FullName;
            if (parent is not null)
                roots.Add(parent);
        }

        // The order is root, then subfolder, then file name. For example, 2 roots × 3 subfolders ×
        // 2 names gives 12 paths.
        return roots
            .SelectMany(root => _subDirs.Select(sub => Path.Combine(root, sub)))
            .SelectMany(dir => fileNames.Select(name => Path.Combine(dir, name)))
            .ToList();
    }
}
