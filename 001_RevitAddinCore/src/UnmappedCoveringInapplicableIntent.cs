using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// The intent a finding offers to stand down, for a coverings operation the add-in does not
/// create (family "coverings", field "create"): the native covering capability is disabled or does not
/// support the covering's form.
/// </summary>
public static class UnmappedCoveringInapplicableIntent {
    /// <summary>
    /// The family name doubles as the plural noun in the summary, so renaming it changes the
    /// user-facing text too.
    /// </summary>
    public const string Element = "coverings";
    public const string Field = "create";
    public const int NamesShown = 5;

    public static InapplicableIntent For(IReadOnlyList<string> names) {
        ArgumentNullException.ThrowIfNull(names);
        // An empty list would produce "create 0 coverings" with an empty list, so it is refused.
        if (names.Count == 0) {
            throw new ArgumentException("An unmapped-covering finding needs at least one covering name.", nameof(names));
        }

        var shown = string.Join(", ", names.Take(NamesShown).Select(n => $"'{n}'"));
        // Zero or negative when five or fewer names are given; only a positive count adds "and N
        // more". For example, 7 names show 5 and "and 2 more".
        var more = names.Count - NamesShown;
        var list = more > 0 ? $"{shown} and {more} more" : shown;
        var noun = names.Count == 1 ? "covering" : Element;
        return new InapplicableIntent(
            Element: Element,
            Field: Field,
            Requested: $"create {names.Count} {noun} in Revit: {list}",
            Actual: "not created — the native covering capability is disabled or does not support this form",
            Reason: "Lanlafen AI preserves these coverings in the design and IFC. Enable the native FLOORING "
                + "capability for a supported horizontal finish, or resolve its unsupported body or covering "
                + "kind. No replacement geometry or ownership of an existing human element is inferred.",
            "low");
    }
}
