using System.Reflection;

namespace RevitAddin.Core;

/// <summary>
/// The in-session build's identity: its git SHA, the path the assembly was loaded from, its
/// cleanliness flag and its source-tree SHA, read from build-time assembly metadata.
///
/// <para>
/// The git SHA rides the informational version; the cleanliness flag and the source-tree SHA ride
/// separate <see cref="AssemblyMetadataAttribute" />s.
/// </para>
/// </summary>
public sealed record BuildProvenance(string GitSha, string AssemblyPath, bool? IsDirty, string? SourceTreeSha)
{
    /// <summary>The honest "this build has no recorded identity" label — never a guessed SHA.</summary>
    public const string Unknown = "unknown";

    /// <summary>The assembly-metadata key carrying <see cref="IsDirty" />.</summary>
    public const string GitDirtyKey = "FennoRaGitDirty";

    /// <summary>The assembly-metadata key carrying <see cref="SourceTreeSha" />.</summary>
    public const string SourceTreeShaKey = "FennoRaSourceTreeSha";

    /// <summary>The shortest input accepted as a Git SHA: one short display length.</summary>
    private const int MinShaLength = 7;

    /// <summary>How many leading SHA digits the display form carries.</summary>
    private const int DisplayShaLength = 10;

    /// <summary>
    /// The one-line identity for message context, e.g. <c>0.9.0+18727ca842</c>:
    /// version + plus-separator + first ten hex digits.
    /// </summary>
    public static string DisplayVersion(string? informationalVersion)
    {
        var release = ReleaseVersion(informationalVersion);
        var sha = ParseGitSha(informationalVersion);
        // With no usable SHA the display is the release alone, with no trailing plus.
        if (sha == Unknown) { return release; }
        // A SHA of seven to ten digits shows whole; a longer one is cut, e.g.
        // "0.9.0+18727ca842abcd" shows as "0.9.0+18727ca842".
        var shown = sha.Length > DisplayShaLength ? sha[..DisplayShaLength] : sha;
        return release + "+" + shown;
    }

    /// <summary>
    /// The release-version half of <see cref="DisplayVersion" />: everything before the
    /// <b>first</b> plus, or <see cref="Unknown" /> when that is blank.
    /// </summary>
    public static string ReleaseVersion(string? informationalVersion)
    {
        // Null input and a leading plus ("+abc1234") both leave nothing before the plus, so they
        // read as Unknown.
        var beforePlus = informationalVersion?.Split('+', 2)[0];
        return string.IsNullOrWhiteSpace(beforePlus) ? Unknown : beforePlus;
    }

    /// <summary>Extract the SDK's git-describe SHA from an informational version, or <see cref="Unknown" />.</summary>
    public static string ParseGitSha(string? informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion)) { return Unknown; }
        // Everything after the first plus must pass as one SHA, so "1.0+abc1234.5" is Unknown
        // because '.' is not hex.
        var plus = informationalVersion.IndexOf('+', StringComparison.Ordinal);
        return plus < 0 ? Unknown : NormalizeSha(informationalVersion[(plus + 1)..]);
    }

    /// <summary>
    /// Accept the source-tree stamp under the same rule as the git SHA, or <see cref="Unknown" />.
    /// </summary>
    public static string ParseSourceTreeSha(string? sourceTreeSha) => NormalizeSha(sourceTreeSha);

    /// <summary>
    /// Extract the build's cleanliness flag. Missing or invalid evidence
    /// stays unknown and is not cleanliness evidence.
    /// </summary>
    public static bool? ParseDirty(string? gitDirty) =>
        bool.TryParse(gitDirty?.Trim(), out var dirty) ? dirty : null;

    /// <summary>Build the provenance value from its name-keyed stamps (the testable shape).</summary>
    public static BuildProvenance FromStamps(
        string? informationalVersion,
        string? assemblyPath,
        string? gitDirty,
        string? sourceTreeSha) =>
        new(ParseGitSha(informationalVersion), assemblyPath, ParseDirty(gitDirty),
            ParseSourceTreeSha(sourceTreeSha));

    /// <summary>Read the stamps an assembly carries.</summary>
    public static BuildProvenance FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToArray();
        return FromStamps(info, assembly.Location,
            MetadataValue(metadata, GitDirtyKey),
            MetadataValue(metadata, SourceTreeShaKey));
    }

    /// <summary>
    /// The first attribute with the key wins; a missing key yields null, which parses as Unknown or
    /// a null flag.
    /// </summary>
    private static string? MetadataValue(AssemblyMetadataAttribute[] metadata, string key) =>
        Array.Find(metadata, attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))?.Value;

    private static string NormalizeSha(string? candidate)
    {
        if (candidate is null) { return Unknown; }
        // Surrounding whitespace is trimmed before the length floor, so only the content counts.
        var sha = candidate.Trim();
        // Below the floor a hex run is too likely to be something else (a build
        // counter, a fingerprint prefix of a natural name) to believe.
        if (sha.Length < MinShaLength) { return Unknown; }
        foreach (var c in sha)
        {
            // Either hex case passes, and the SHA is returned in the case it was given.
            if (!Uri.IsHexDigit(c)) { return Unknown; }
        }
        return sha;
    }
}
