/*
 * Builds a placeholder from a named source material and picks which project material an import
 * should use. Choose matches names ignoring case, trying the placeholder's own name first, then
 * the appearance-resolved name, and asks for creation only when neither exists.
 */
using System.Collections.Immutable;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

public sealed record ImportPlaceholderMaterial(string Name, MaterialAppearance? Appearance = null) {
    public static ImportPlaceholderMaterial? From(Material? material) {
        // Null materials and blank names give no placeholder.
        if (material?.Name is not { } name || string.IsNullOrWhiteSpace(name))
            return null;
        return new(MaterialAppearance.BaseName(name), MaterialAppearance.From(material));
    }

    public ImportPlaceholderMaterialChoice Choose(IEnumerable<string> projectMaterialNames) {
        ArgumentNullException.ThrowIfNull(projectMaterialNames);
        // Copied once because Find may scan the names twice.
        string[] names = [.. projectMaterialNames];
        if (Find(names, Name) is { } exact)
            return new(exact, null);
        string create = Appearance?.ResolveName(Name) ?? Name;
        return Find(names, create) is { } existing
            ? new(existing, null)
            : new(create, this);
    }

    private static string? Find(string[] names, string wanted) =>
        names.FirstOrDefault(name => name.Equals(wanted, StringComparison.OrdinalIgnoreCase));
}

public sealed record ImportPlaceholderMaterialChoice(
    string Name,
    ImportPlaceholderMaterial? Create
);
