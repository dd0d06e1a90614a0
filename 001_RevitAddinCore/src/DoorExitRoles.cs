namespace RevitAddin.Core;

/// <summary>
/// The life-safety egress role of a door: the one fact the egress graph walk reads.
/// </summary>
public static class DoorExitRoles
{
    /// <summary>Leaves the building; ends a travel path.</summary>
    public const string ExteriorExit = "exterior_exit";

    /// <summary>A serviceable egress door inside the building.</summary>
    public const string InteriorExit = "interior_exit";

    /// <summary>An opening the walk passes through, neither origin nor destination.</summary>
    public const string InteriorPassage = "interior_passage";

    /// <summary>No egress role.</summary>
    public const string None = "none";

    /// <summary>
    /// Whether this role qualifies an opening as an egress end. Exactly the exits drive the walk. Everything else, including
    /// none, is a passage.
    /// </summary>
    public static bool ServesAsExit(string role) =>
        role == ExteriorExit || role == InteriorExit;

    /// <summary>Whether this is one of the four roles the egress graph understands at all.</summary>
    public static bool IsKnown(string role) =>
        role == ExteriorExit || role == InteriorExit || role == InteriorPassage || role == None;
}
