namespace RevitAddin.Core;

// The vocabulary a host question asks in about a wall's top. It means what the
// geometry must end at, not how a Revit parameter records it. Revit will accept
// a connected wall with a written unconnected height; ownership accepts only the
// state whose effective top this names.
public sealed record WallTopConstraint(string Field, object Value)
{
    public const string TopLevelField = "top_level";
    public const string UnconnectedHeightField = "unconnected_height";
    public const string TopOffsetField = "top_offset";

    /// <summary>
    /// A top level wins even when a positive height is also given. No level and a height of zero or
    /// less gives no constraint. Value holds either the level name or the height in metres.
    /// </summary>
    public static WallTopConstraint? Resolve(
        string? topLevelName,
        double unconnectedHeightMeters) =>
        topLevelName is not null
            ? new WallTopConstraint(TopLevelField, topLevelName)
            : unconnectedHeightMeters > 0
                ? new WallTopConstraint(UnconnectedHeightField, unconnectedHeightMeters)
                : null;

    /// <summary>
    /// With a top level, a zero offset is returned as 0, not null.
    /// </summary>
    public static double? ResolveTopOffset(
        string? topLevelName,
        double topOffsetMeters) =>
        // The connected-top offset is the wall parameter that this command owns.
        // It rides the top-level pair; an unconnected command has no such offset.
        topLevelName is null ? null : topOffsetMeters;
}
