/*
 * Decides whether writing a set of fields to an anchor element carries a related element along
 * with it, by the native relation between the two. AnchorWriteMoves looks up a Row for the
 * relation and runs that row's AnchorMoves predicate on the written fields. Most predicates go
 * through Touches, which compares the write with a fixed field list; a few test for one field or
 * answer true for any write. The Row is rebuilt on each call from static arrays that this code
 * only reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// Which fields an anchor write travels with, by the native relation that ties
/// an element to its anchor.
/// </summary>
public static partial class NativeRelations
{
    /// <summary>
    /// AnchorWriteMoves reads only the AnchorMoves predicate from the Row. Relations outside the
    /// listed cases fall to a row whose predicate is always false, so their anchor writes never
    /// move anything. The joined-element rows and the SketchedHost and BoundedRoom row move on
    /// every write, even an empty one.
    /// </summary>
    private static Row RowOf(NativeRelation relation) => relation switch
    {
        NativeRelation.SketchPart =>
            new Row(SketchPartAnchorMoves, SketchesAPart, true, false, true),
        NativeRelation.WallProfilePart =>
            new Row(WallProfileAnchorMoves, [ElementField.Line], true, true, false),
        NativeRelation.DatumDimension =>
            new Row(fields => fields.Contains(ElementField.Line), [ElementField.Line], true, true, false),
        NativeRelation.Dimension =>
            new Row(DimensionAnchorMoves, [ElementField.Line], true, true, false),
        NativeRelation.Tag =>
            new Row(NativeStateReleases.Geometry, [ElementField.Position], true, true, false),
        NativeRelation.NestedComponent =>
            new Row(NestedComponentAnchorMoves, MovesANestedComponent, true, false, true),
        NativeRelation.HostedInsert =>
            new Row(HostedInsertAnchorMoves, [ElementField.Position, ElementField.Rotation], true, true, false),
        NativeRelation.CurtainLayoutPart =>
            new Row(CurtainLayoutAnchorMoves, [ElementField.Line, ElementField.Position], true, false, false),
        NativeRelation.JoinedWall or NativeRelation.JoinedFraming
            or NativeRelation.JoinedRoomSeparator or NativeRelation.ElbowPeer =>
            new Row(_ => true, [ElementField.Line], false, true, false),
        NativeRelation.MovesWithGrid =>
            new Row(fields => fields.Contains(ElementField.Line), [ElementField.Position], false, true, false),
        NativeRelation.RailPart =>
            new Row(RailPartAnchorMoves, [ElementField.Sketch], true, false, false),
        NativeRelation.StairPart =>
            new Row(fields => fields.Contains(ElementField.Position),
                [ElementField.Position, ElementField.Line, ElementField.Sketch], true, false, false),
        NativeRelation.RunCenterLine =>
            new Row(RunCenterLineAnchorMoves, MirroredOntoARunsCenterLine, true, false, true),
        NativeRelation.RunSystem =>
            new Row(fields => fields.Contains(ElementField.Stamps), [ElementField.Stamps], true, true, false),
        NativeRelation.SketchedHost or NativeRelation.BoundedRoom =>
            new Row(_ => true, [ElementField.Sketch], false, true, false),
        _ =>
            new Row(_ => false, Array.Empty<ElementField>(), false, true, false),
    };

    /// <summary>
    /// For example, a HostedInsert write of {Level} returns true, because Touches finds Level in
    /// MovesAHostedInsert, although that row's Derived list holds only Position and Rotation. A
    /// DatumDimension write of {Type} returns false, because that predicate checks Line alone.
    /// </summary>
    public static bool AnchorWriteMoves(NativeRelation relation, IReadOnlyCollection<ElementField> anchorWrite)
        => RowOf(relation).AnchorMoves(anchorWrite);

    /// <summary>
    /// HandFlip and FacingFlip are already in MovesANestedComponent, so of these three flips only
    /// Mirrored adds anything to the nested component test.
    /// </summary>
    private static readonly ElementField[] InstanceFlips =
        [ElementField.HandFlip, ElementField.FacingFlip, ElementField.Mirrored];

    /// <summary>
    /// The SketchPart row uses this array both as its predicate list and as its Derived list, so an
    /// edit here changes both.
    /// </summary>
    private static readonly ElementField[] SketchesAPart =
        [ElementField.Sketch, ElementField.PlateOffsets, ElementField.EdgeSlopes];

    /// <summary>
    /// A wall profile write moves on either Sketch or Line, which is wider than that row's Derived
    /// list of Line alone.
    /// </summary>
    private static readonly ElementField[] SketchesAWallProfile = [ElementField.Sketch, ElementField.Line];

    /// <summary>
    /// The RunCenterLine row also uses this array as both its predicate list and its Derived list.
    /// </summary>
    private static readonly ElementField[] MirroredOntoARunsCenterLine =
        [ElementField.Line, ElementField.Level, ElementField.Type, ElementField.Section, ElementField.Insulation];

    private static readonly ElementField[] MovesAHostedInsert =
        [ElementField.Line, ElementField.Position, ElementField.Rotation, ElementField.Mirrored,
         ElementField.Type, ElementField.Level, ElementField.BaseLevel, ElementField.BaseOffset,
         ElementField.HeightOffset, ElementField.Sketch];

    private static readonly ElementField[] MovesANestedComponent =
        [ElementField.Position, ElementField.Height, ElementField.Rotation, ElementField.Level,
         ElementField.BaseLevel, ElementField.BaseOffset, ElementField.HeightOffset,
         ElementField.Sill, ElementField.HandFlip, ElementField.FacingFlip, ElementField.Host];

    /// <summary>
    /// Unlike the other lists, this one is public. A curtain layout write moves on any of these
    /// four fields, while that row's Derived list is Line and Position.
    /// </summary>
    public static readonly ElementField[] RelaysACurtainLayout = [ElementField.Line, ElementField.UnconnectedHeight, ElementField.BaseOffset, ElementField.Type];

    private static readonly ElementField[] MovesARailPart =
        [ElementField.Line, ElementField.Position, ElementField.Rotation, ElementField.Sketch,
         ElementField.Level, ElementField.BaseLevel, ElementField.BaseOffset, ElementField.Type];

    // Each relation's anchor write moves the related element when it touches one of the fields
    // that relation derives from its anchor; a change of native class replaces the anchor and so
    // moves every one of them.
    private static bool SketchPartAnchorMoves(IReadOnlyCollection<ElementField> fields) => Touches(fields, SketchesAPart);
    private static bool WallProfileAnchorMoves(IReadOnlyCollection<ElementField> fields) => Touches(fields, SketchesAWallProfile);
    private static bool DimensionAnchorMoves(IReadOnlyCollection<ElementField> fields) => NativeStateReleases.Geometry(fields) || NativeStateReleases.NativeClass(fields);
    /// <summary>
    /// A write of {Mirrored} alone is the one case where the second Touches call decides the
    /// result.
    /// </summary>
    private static bool NestedComponentAnchorMoves(IReadOnlyCollection<ElementField> fields) => Touches(fields, MovesANestedComponent) || Touches(fields, InstanceFlips);
    private static bool HostedInsertAnchorMoves(IReadOnlyCollection<ElementField> fields) => Touches(fields, MovesAHostedInsert);
    private static bool CurtainLayoutAnchorMoves(IReadOnlyCollection<ElementField> fields) => Touches(fields, RelaysACurtainLayout);
    private static bool RailPartAnchorMoves(IReadOnlyCollection<ElementField> fields) => Touches(fields, MovesARailPart);
    private static bool RunCenterLineAnchorMoves(IReadOnlyCollection<ElementField> fields) => Touches(fields, MirroredOntoARunsCenterLine);

    /// <summary>
    /// Each written field is checked against the derived list. An empty write returns false here
    /// unless NativeStateReleases.NativeClass reports true for it.
    /// </summary>
    private static bool Touches(IReadOnlyCollection<ElementField> fields, ElementField[] derived)
        => NativeStateReleases.NativeClass(fields) || fields.Any(derived.Contains);

    /// <summary>
    /// The fields are positional. TakesTheAnchorsFields defaults to false, but every row in RowOf
    /// passes all five arguments.
    /// </summary>
    private sealed record Row(
        Func<IReadOnlyCollection<ElementField>, bool> AnchorMoves,
        ElementField[] Derived,
        bool PersonsTake,
        bool PinHolds,
        bool TakesTheAnchorsFields = false);
}
