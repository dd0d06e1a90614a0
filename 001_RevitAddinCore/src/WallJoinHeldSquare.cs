using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The retry for a wall Revit could not build joined to the walls it meets: the same wall on the
/// design's line with both ends held square, and the finding that reports it.
/// </summary>
public static class WallJoinHeldSquare
{
    /// <summary>
    /// This differs from the "join" field checked in Retry, so a held-square finding never counts
    /// as a high-severity join finding.
    /// </summary>
    public const string Field = "join_held_square";

    /// <summary>
    /// Revit's CannotMakeWall failure identifier.
    /// </summary>
    public static readonly Guid CannotMakeWall = new("eafffb69-bdac-4f83-ad08-a7acd86e9f69");

    /// <summary>
    /// Revit's ElementIsReversed failure identifier.
    /// </summary>
    public static readonly Guid ElementIsReversed = new("c31ef50f-fc52-49f1-8b3a-aff5fab42f1a");

    /// <summary>
    /// The wall again with both ends butt-joined and joins not allowed. Null unless Revit refused the
    /// wall (or joinsKeptMoving says the joins kept moving), both ends were left to Revit's automatic
    /// joins, and the first attempt raised no high-severity join finding for the wall.
    /// </summary>
    public static CreateWallCommand? Retry(
        CreateWallCommand command,
        IReadOnlyList<InapplicableIntent> firstAttempt,
        IReadOnlySet<Guid> revitRefusals,
        bool joinsKeptMoving = false)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(firstAttempt);
        ArgumentNullException.ThrowIfNull(revitRefusals);

        // Any one of these signals is enough; an unrelated refusal without joinsKeptMoving is not.
        var refusedTheCut = joinsKeptMoving
            || revitRefusals.Contains(CannotMakeWall)
            || revitRefusals.Contains(ElementIsReversed);
        // Both ends must have no explicit join type and joins allowed. A wall with either end set
        // explicitly is never retried.
        var overlapCutOff = command is { JoinTypeStart: null, JoinAllowedStart: true, JoinTypeEnd: null, JoinAllowedEnd: true };
        // Only a finding for this wall's source name with field "join" and severity "high" blocks
        // the retry.
        var joinFindingRaised = firstAttempt.Any(finding => finding.Element == command.SourceName && finding.Field == "join" && finding.Severity == "high");
        if (!refusedTheCut || !overlapCutOff || joinFindingRaised)
        {
            return null;
        }

        // The copy changes only the join settings, so the retried wall keeps the design's
        // endpoints and every other value.
        return command with
        {
            JoinTypeStart = "butt",
            JoinAllowedStart = false,
            JoinTypeEnd = "butt",
            JoinAllowedEnd = false,
        };
    }

    /// <summary>
    /// Why the wall is square where it meets other walls: Revit could not build it joined, so it was
    /// built with both ends held square.
    /// </summary>
    public static InapplicableIntent Finding(string sourceName, string revitReason) => new(
        sourceName,
        Field,
        "Revit's automatic joins at both ends",
        "both ends held square (not joined)",
        $"Revit could not build wall '{sourceName}' joined to the walls it meets"
            + (string.IsNullOrWhiteSpace(revitReason) ? string.Empty : $" ({revitReason})")
            + ". FennoRa built it on the design's line with both ends held square (joins not allowed). To join it, lengthen it or merge it with the walls it meets in the design.",
        "medium",
        null,
        null,
        null);
}
