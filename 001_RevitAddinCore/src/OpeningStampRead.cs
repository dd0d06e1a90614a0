namespace RevitAddin.Core;

/// <summary>
/// Which family stamps an opening's design rests on, and the reading they expect.
/// </summary>
public static class OpeningStampRead
{
    /// <summary>The fire rating stamped onto an applied door.</summary>
    public const string DoorFireRatingParameter = "FennoRa_DoorFireRating";

    /// <summary>The evacuation exit role stamped on a door.</summary>
    public const string DoorExitRoleParameter = "FennoRa_EvacuationExitType";

    public const string DoorFireExitParameter = "FennoRa_FireExit";

    public const string WindowHandParameter = "FennoRa_WindowHand";
    public const string WindowPartitioningParameter = "FennoRa_WindowPartitioning";
    public const string WindowFallProtectionParameter = "FennoRa_WindowFallProtection";

    /// <summary>
    /// Stamp names count from 1 while panelIndex counts from 0: panelIndex 0 gives
    /// FennoRa_WindowPanelOperation1.
    /// </summary>
    public static string WindowPanelOperationParameter(int panelIndex) =>
        $"FennoRa_WindowPanelOperation{panelIndex + 1}";

    /// <summary>
    /// The exit role a door carries. A native role other than <c>"none"</c> wins; a writable native role
    /// with a stamp present gives <c>"none"</c>; otherwise the stamp is read, and a blank stamp reads as
    /// <c>"none"</c>.
    /// </summary>
    public static string? ExitRole(string? nativeRole, bool nativeIsReadOnly, string? stamp)
    {
        // Any native role besides "none" wins outright, whatever the stamp says.
        if (nativeRole is not null and not "none")
            return nativeRole;

        // Here the native role is "none"; when it is writable it overrides a present stamp.
        if (nativeRole is not null && !nativeIsReadOnly && stamp is not null)
            return "none";

        // No stamp gives null, not "none"; a stamp of only whitespace gives "none".
        return stamp is null ? null : Stated(stamp) ?? "none";
    }

    /// <summary>
    /// The hand stamp for a window: the flip state when the window is flipped or the stamp was already
    /// true, otherwise null so nothing is stamped.
    /// </summary>
    public static bool? WindowHandStamp(bool handFlipped, bool? stamp) =>
        (handFlipped || stamp == true) ? handFlipped : null;

    /// <summary>
    /// What the window family is told about this opening: the partitioning as stated (null when blank)
    /// and the panel operations taken from the window's combined operation, split on <c>;</c>.
    /// </summary>
    public static (string? Partitioning, IReadOnlyList<string> PanelOperations) WindowLayout(
        string partitioning,
        IEnumerable<string> panelOperations)
    {
        ArgumentNullException.ThrowIfNull(panelOperations);
        var panel = OpeningStampedFacts.Window(panelOperations, partitioning, string.Empty).Operation;
        // An empty combined operation gives no panels, where Split would give one empty entry.
        var operations = panel.Length == 0
            ? Array.Empty<string>()
            : panel.Split(";");
        return (Stated(partitioning), operations);
    }

    /// <summary>
    /// The fall-protection stamp, trimmed, or null when nothing was stated.
    /// </summary>
    public static string? FallProtection(string stamp) => Stated(stamp);

    private static string? Stated(string? stamp)
    {
        // Null, empty and whitespace-only all read as not stated.
        var trimmed = stamp?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
