namespace RevitAddin.Core;

/// <summary>
/// A railing's planned source name, kind, height, grip diameter, family type and baluster
/// spacing, as taken from its creation command.
/// </summary>
public sealed record RailingPlan(
    string DslName,
    string Kind,
    double HeightMeters,
    double? GripDiameterMeters,
    RevitName? FamilyTypeKey,
    double? BalusterSpacingMeters = null)
{
    /// <summary>
    /// Fields are copied one for one from the command; a null command throws.
    /// </summary>
    public static RailingPlan ForCommand(CreateRailingCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return new RailingPlan(
            command.SourceName,
            command.RailingKind,
            command.HeightMeters,
            command.GripDiameterMeters,
            command.FamilyTypeKey,
            command.BalusterSpacingMeters);
    }
}
