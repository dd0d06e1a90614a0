using System.Security.Cryptography;
using System.Text;

namespace RevitAddin.Core;

/// <summary>
/// The browser minting plan for a model's groups: each DISTINCT definition mints one type, named
/// from the definition and keyed by a digest of its local member names. Core-testable — no
/// Revit; the add-in's executor creates the planned types and stamps each from its plan row.
/// </summary>
public static class ModelGroupBrowserPlan
{
    /// <summary>Every minted type's name starts here.</summary>
    public const string TypeNamePrefix = "Lanlafen AI ";

    public sealed record BrowserType(string Definition, string TypeName, string ContentHash, IReadOnlyList<string> SourceMembers);

    /// <summary>The plan: one entry per DISTINCT definition, first-seen order (the service's own order — stable), carrying its member names for the type's description. The digest covers the member LOCAL insert names; see <see cref="LocalNames"/>.</summary>
    public static IReadOnlyList<BrowserType> For(IEnumerable<ModelGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(groups);
        var result = new List<BrowserType>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in groups)
        {
            // Empty definitions are skipped, since TypeNameFor would throw on them. A repeated
            // definition keeps the first group's members and digest.
            if (group.Definition.Length == 0 || !seen.Add(group.Definition))
                continue;
            var local = LocalNames(group);
            result.Add(new BrowserType(group.Definition, TypeNameFor(group.Definition), Digest(group.Definition, local), group.MemberNames));
        }
        return result;
    }

    /// <summary>
    /// A group's member local insert names, in member order: each member name with the
    /// group's <c>{InstanceName}_</c> prefix stripped where it carries one.
    /// </summary>
    public static IReadOnlyList<string> LocalNames(ModelGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // The underscore guards partial matches. With instance "G1", "G1_Beam" becomes "Beam" but
        // "G10_Beam" stays whole.
        var prefix = group.InstanceName + "_";
        var labels = new List<string>();
        labels.AddRange(group.MemberNames.Select(name => name.StartsWith(prefix, StringComparison.Ordinal) ? name[prefix.Length..] : name));
        return [.. labels];
    }

    /// <summary>The legal Revit type name: <c>Lanlafen AI {definition}</c>, the definition's own characters
    /// passed through, only Revit's illegal name characters <c>\:{}[]|;&lt;&gt;?`~</c> replaced
    /// with '-', whitespace trimmed, and the total capped at 200 characters; uniqueness is the
    /// digest's job, not the name's.</summary>
    public static string TypeNameFor(string definition)
    {
        ArgumentException.ThrowIfNullOrEmpty(definition);
        var builder = new StringBuilder(TypeNamePrefix);
        foreach (var ch in definition)
            builder.Append(Array.IndexOf(Illegal, ch) >= 0 ? '-' : ch);
        // Trimming happens after the prefix is added, so an all-whitespace definition yields
        // "Lanlafen AI".
        var name = builder.ToString().Trim();
        // Truncation can give two long definitions the same name; the digest still tells them
        // apart.
        return name.Length <= 200 ? name : name[..200];
    }

    /// <summary>The member-list digest: the definition, then each local member name in ordinal order,
    /// each after a <c>\n</c>, UTF-8 encoded; SHA-256, lowercase hex — a member-list change mints a NEW
    /// type, never re-points an existing one (ADR 12).</summary>
    public static string Digest(string definition, IReadOnlyList<string> localNames)
    {
        ArgumentException.ThrowIfNullOrEmpty(definition);
        ArgumentNullException.ThrowIfNull(localNames);
        var text = new StringBuilder(definition);
        // Sorting makes the digest independent of member order. Duplicate names are kept, so
        // repeats still change it.
        foreach (var name in localNames.OrderBy(n => n, StringComparer.Ordinal))
            text.Append('\n').Append(name);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()));
        var hex = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
            hex.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return hex.ToString();
    }

    private static readonly char[] Illegal = ['\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~'];
}
