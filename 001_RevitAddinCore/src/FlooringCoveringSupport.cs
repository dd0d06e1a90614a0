namespace RevitAddin.Core;

/// <summary>
/// The switch and names the flooring covering path builds on.
/// </summary>
public static class FlooringCoveringSupport
{
    /// <summary>The environment variable that switches the covering path on.</summary>
    public const string EnvironmentVariable = "FENNORA_FLOORING_COVERINGS_ENABLED";

    /// <summary>
    /// The covering family's settings section.
    /// </summary>
    public const string FamilyPset = "FennoRa_CoveringFamily";

    /// <summary>The class label the covering family's own settings section reports.</summary>
    public const string FamilyClassParameter = FamilyPset + "_Class";

    /// <summary>The covering family's own settings section data.</summary>
    public const string FamilyDataParameter = FamilyPset + "_Data";

    /// <summary>Whether the covering path is switched on in this session.</summary>
    public static bool Enabled => DefaultEnabledFlag.IsEnabled(
        Environment.GetEnvironmentVariable(EnvironmentVariable));

    /// <summary>Whether this command is one the covering path applies to.</summary>
    public static bool IsFlooring(IElementCommand command) =>
        command is CreateFloorCommand floor && floor.CoveringFrame.HasValue;

    /// <summary>
    /// Whether a command may write under the flag's current value: any command that is not a
    /// covering always may; a covering only when the flag is on.
    /// </summary>
    public static bool MayWrite(IElementCommand command) => !IsFlooring(command) || Enabled;
}
