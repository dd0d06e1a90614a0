using System;

namespace RevitAddin.Core;

/// <summary>
/// The DSL spelling of a wall kind, and whether retyping a live wall to a kind would replace the
/// element rather than change its type.
///
/// A blank kind name is the default kind.
/// </summary>
public static class WallKindRetype
{
    /// <summary>
    /// A blank or whitespace kind name resolves to this.
    /// </summary>
    public const string DefaultKind = "basic";

    /// <summary>
    /// The kind a plan step names, as the DSL spells it: trimmed and lower-cased.
    /// </summary>
    public static string ToDslKind(string kindName) =>
        string.IsNullOrWhiteSpace(kindName) ? DefaultKind : kindName.Trim().ToLowerInvariant();

    /// <summary>
    /// True when the live kind and the target kind differ as the DSL spells them.
    /// </summary>
    public static bool WouldReplaceElement(string liveKindName, string targetKindName) =>
        !string.Equals(ToDslKind(liveKindName), ToDslKind(targetKindName), StringComparison.Ordinal);
}
