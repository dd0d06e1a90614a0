using System;
using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// A wall type available in the project, with whether it is a stacked-wall type.
/// Host adapters populate the list and hand it to <see cref="StackedWallTypeResolution"/>.
/// </summary>
public sealed record WallTypeInfo(string Name, bool IsStacked);

/// <summary>
/// Authoring decision for a stacked wall: the Revit API cannot create a stacked-wall type,
/// so a stacked wall can be placed only when the project already contains a matching
/// stacked-wall type. No available stacked type -> <see cref="StackedWallDecision.Diverge"/>.
/// </summary>
public static class StackedWallTypeResolution
{
    public const string StackedKind = "stacked";

    /// <summary>
    /// Ordinal and case-sensitive: any other spelling or casing counts as non-stacked and places.
    /// </summary>
    public static bool IsStacked(string? wallKindName) =>
        string.Equals(wallKindName, StackedKind, StringComparison.Ordinal);

    /// <summary>
    /// Decides whether a wall of the given kind may be authored. For a stacked kind the
    /// requested type name is required — an empty one diverges rather than guessing — and
    /// must match an available type flagged stacked. Non-stacked kinds always place.
    /// </summary>
    public static StackedWallDecision Decide(
        string? wallKindName,
        string? typeName,
        IReadOnlyList<WallTypeInfo> availableTypes)
    {
        // A null or unknown kind places without consulting the available types.
        if (!IsStacked(wallKindName)) return StackedWallDecision.Place;
        // Type names are compared ordinally, so a match needs the exact case.
        if (string.IsNullOrEmpty(typeName)) return StackedWallDecision.Diverge;
        // Match only an available stacked-flagged type with the requested name.
        return System.Linq.Enumerable.Any(availableTypes, t => t.IsStacked && t.Name == typeName)
            ? StackedWallDecision.Place
            : StackedWallDecision.Diverge;
    }

    /// <summary>Why a stacked wall could not be placed (diverge reason text).</summary>
    public static string MissingTypeReason(string? typeName) =>
        $"add stacked wall type '{typeName}' to the project template " +
        "(the Revit API cannot author one)";
}
