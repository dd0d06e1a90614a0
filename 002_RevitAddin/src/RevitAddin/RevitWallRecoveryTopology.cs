/*
 * Tests a wall against Revit state to decide whether it can be recovered as a plain straight wall,
 * and reports what is joined at each of its ends. IsRecoverableStraight rejects stacked, sketched,
 * non-basic, non-vertical and non-line walls. It also rejects walls that are attached, hosted,
 * painted, split into parts, cut, or geometry-joined. IsIsolatedStraight adds two further
 * conditions: the partition parameter must hold InvalidElementId, and nothing may be joined at
 * either end. JoinedAtEnds returns two sorted lists of joined element unique ids, start first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitAddin;

internal static class RevitWallRecoveryTopology
{
    internal static bool IsRecoverableStraight(Wall wall)
    {
        if (wall.WallType.Kind != WallKind.Basic || wall.IsStackedWall
            || wall.IsStackedWallMember || wall.SketchId != ElementId.InvalidElementId
            || wall.Location is not LocationCurve { Curve: Line }
            || wall.CrossSection != WallCrossSection.Vertical)
        {
            return false;
        }

        // A missing attachment parameter yields null, which is not 0, so the wall is rejected
        // rather than assumed unattached. The true argument asks GetMaterialIds for paint
        // materials, so any painted face disqualifies the wall.
        if (wall.get_Parameter(BuiltInParameter.WALL_BASE_IS_ATTACHED)?.AsInteger() != 0
            || wall.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED)?.AsInteger() != 0
            || wall.FindInserts(true, true, true, true).Count != 0
            || wall.GetMaterialIds(true).Count != 0
            || PartUtils.HasAssociatedParts(wall.Document, wall.Id)
            || InstanceVoidCutUtils.GetCuttingVoidInstances(wall).Count != 0
            || SolidSolidCutUtils.GetCuttingSolids(wall).Count != 0
            || JoinGeometryUtils.GetJoinedElements(wall.Document, wall).Count != 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A missing partition parameter yields null, which does not equal InvalidElementId, so the
    /// wall counts as not isolated.
    /// </summary>
    internal static bool IsIsolatedStraight(Wall wall)
    {
        return IsRecoverableStraight(wall)
            && wall.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)
                ?.AsElementId()
                == ElementId.InvalidElementId
            && wall.Location is LocationCurve endpoints
            && endpoints.get_ElementsAtJoin(0).Size == 0
            && endpoints.get_ElementsAtJoin(1).Size == 0;
    }

    /// <summary>
    /// Always returns two entries, end 0 then end 1. A wall without a location curve gets two empty
    /// lists rather than null.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<string>> JoinedAtEnds(Wall wall)
    {
        if (wall.Location is not LocationCurve location)
        {
            return new IReadOnlyList<string>[] { Array.Empty<string>(), Array.Empty<string>() };
        }

        return
        [
            JoinedAt(wall, location, 0),
            JoinedAt(wall, location, 1)
        ];
    }

    private static string[] JoinedAt(
        Wall wall,
        LocationCurve location,
        int end)
    {
        // The wall itself is dropped from its own join list, and the ordinal sort makes the output
        // independent of the order in which Revit enumerates joins.
        return location.get_ElementsAtJoin(end)
            .Cast<Element>()
            .Where(joined => joined.Id != wall.Id)
            .Select(joined => joined.UniqueId)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }
}
