/*
 * Decides whether a family's root placement qualifies. Level-based types pass only without a host
 * face, and title blocks pass only as view-based without one. Work-plane-based types pass on a
 * level with no face or an on-host face, or on a wall or ceiling face that lies on the host.
 */
namespace RevitAddin.Core;

// What is known about the family's root placement. The strings are FamilyPlacementType names.
public sealed record FamilyPlacementFacts(
    string PlacementType,
    bool HasHostFace,
    bool HostFaceIsOnHost,
    bool HostIsLevel,
    bool IsTitleBlock = false,
    bool HostIsWall = false,
    bool HostIsCeiling = false);

public static class FamilyPlacementProfile
{
    /// <summary>
    /// This set uses the default ordinal comparison, so names must match exactly. A type listed
    /// here ignores every host flag except HasHostFace.
    /// </summary>
    private static readonly HashSet<string> LevelBased = new()
        { "OneLevelBased", "TwoLevelsBased", "OneLevelBasedHosted", "CurveDrivenStructural", "CurveBased" };

    public static bool IsQualified(FamilyPlacementFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (LevelBased.Contains(facts.PlacementType))
        {
            return !facts.HasHostFace;
        }

        if (facts.IsTitleBlock)
        {
            return facts.PlacementType == "ViewBased" && !facts.HasHostFace;
        }

        if (facts.PlacementType == "WorkPlaneBased")
        {
            if (facts.HostIsLevel
                && (!facts.HasHostFace || facts.HostFaceIsOnHost))
            {
                return true;
            }

            // A level-hosted work-plane family with an off-host face also reaches this point, and
            // it ends at false either way.
            if (facts.HostIsWall || facts.HostIsCeiling)
            {
                return facts.HasHostFace && facts.HostFaceIsOnHost;
            }
        }

        return false;
    }
}
