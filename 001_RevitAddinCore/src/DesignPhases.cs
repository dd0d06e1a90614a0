using System;
using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// Per-category design phase stamps (ADR-0036 amendment 2), keyed by a stated element's
/// binding key: stated elements live on the reserved design phases by Revit physics, so
/// the stamp is a pure function of key. Unstated categories (no reserved phase) read
/// <see cref="PhaseNames.Unstated"/>.
/// </summary>
public sealed record DesignPhases(
    IReadOnlyDictionary<string, PhaseNames> ByName,
    IReadOnlyDictionary<string, string> NameByIfcGlobalId)
{
    /// <summary>
    /// Resolve a command's stamp. The key half: a key not present as a phase NAME is
    /// taken as an IFC GlobalId and resolved through <see cref="NameByIfcGlobalId"/>.
    /// Misses fall through to <see cref="PhaseNames.Unstated"/>. Amendment 2's two
    /// addressing ends shape this method (phase NAME keys for phase baselines, IFC
    /// GUIDs for operators) — one resolution law.
    /// </summary>
    public PhaseNames For(string bindingKey)
    {
        ArgumentNullException.ThrowIfNull(bindingKey);
        // A key that is already a phase name takes precedence over the IFC lookup. An unmapped key
        // falls back to itself, which then misses.
        var resolvedKey = ByName.ContainsKey(bindingKey)
            ? bindingKey
            : NameByIfcGlobalId.GetValueOrDefault(bindingKey) ?? bindingKey;
        return ByName.GetValueOrDefault(resolvedKey) ?? PhaseNames.Unstated;
    }

    /// <summary>
    /// Both maps are empty and use ordinal, case-sensitive keys, so every non-null key resolves to
    /// Unstated.
    /// </summary>
    public static DesignPhases None { get; } = new(
        new Dictionary<string, PhaseNames>(StringComparer.Ordinal),
        new Dictionary<string, string>(StringComparer.Ordinal));
}
