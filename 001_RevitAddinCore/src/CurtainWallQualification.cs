namespace RevitAddin.Core;

/// <summary>Declares, before any change, an authored curved curtain wall whose joints a native
/// curtain host cannot carry. That wall is skipped whole and the rest is applied.</summary>
public static class CurtainWallQualification
{
    public const string Field = "curved_joint_qualification";

    public static InapplicableIntent? Rejection(IElementCommand target)
    {
        // Only a curtain wall command with a resolved rejection reason is held. Other commands
        // yield null.
        if (target is not CreateCurtainWallCommand { ResolvedCurvedJointRejection: { } reason } wall)
        {
            return null;
        }
        return new InapplicableIntent(
            wall.SourceName, Field, "qualified curved curtain rail joints", "no native curtain changes attempted",
            (string.IsNullOrWhiteSpace(reason) ? "The source did not provide a qualified curved curtain joint." : reason) +
            " The named curtain wall is held whole; its source geometry is retained.",
            "high", null, null, null);
    }

    /// <summary>
    /// Every curtain wall command is reported as either a finding or clean, and other targets
    /// report nothing. A null sink is allowed, and the rejection is still returned.
    /// </summary>
    public static InapplicableIntent? Observe(IElementCommand target, IInapplicableIntentSink? findings)
    {
        if (target is not CreateCurtainWallCommand wall)
        {
            return null;
        }
        var rejection = Rejection(wall);
        if (rejection is not null)
        {
            findings?.Report(rejection);
        }
        else
        {
            findings?.ReportClean(wall.SourceName, Field);
        }
        return rejection;
    }
}
