namespace RevitAddin.Core;

/// <summary>
/// The CLOSED SET of panel motions a <c>Door</c> may carry.
/// </summary>
public static class DoorPanelOperations
{
    /// <summary>Hinged swing.</summary>
    public const string Swinging = "swinging";

    /// <summary>
    /// Revit's <c>DoubleActing</c> mechanism.
    /// </summary>
    public const string DoubleActing = "double_acting";

    /// <summary>Linear horizontal slide.</summary>
    public const string Sliding = "sliding";

    /// <summary>Accordion fold.</summary>
    public const string Folding = "folding";

    /// <summary>
    /// Revolving door — one body, several leaves sweeping a circle.
    /// </summary>
    public const string Revolving = "revolving";

    /// <summary>Shutter or trap door — rises overhead as a unit.</summary>
    public const string RollingUp = "rollingup";

    /// <summary>
    /// A panel that does not operate.
    /// </summary>
    public const string FixedPanel = "fixedpanel";

    /// <summary>Panel kinematics belonging to no named mechanism.</summary>
    public const string UserDefined = "userdefined";

    /// <summary>
    /// Every named mechanism joined by "|", with the catch-all userdefined left out; a new
    /// mechanism constant must be added here as well as to IsKnown.
    /// </summary>
    internal const string MechanismKeyword = Swinging + "|" + DoubleActing + "|" + Sliding + "|" + Folding + "|" + Revolving + "|" + RollingUp + "|" + FixedPanel;

    /// <summary>Whether the operation is one of the closed set, the catch-all included.</summary>
    public static bool IsKnown(string operation) =>
        operation is Swinging or DoubleActing or Sliding or Folding
            or Revolving or RollingUp or FixedPanel or UserDefined;

    /// <summary>Whether a hand means anything for this operation.</summary>
    public static bool HandIsMeaningful(string operation) =>
        operation != Revolving && operation != RollingUp && operation != FixedPanel;

    /// <summary>Whether the operation names an actual mechanism rather than the catch-all.</summary>
    public static bool NamesAMechanism(string operation) =>
        IsKnown(operation) && operation != UserDefined;

    /// <summary>The mechanism named by Revit's operation text, or an empty string when it names none.</summary>
    public static string FromRevitOperationText(string text)
    {
        // A token with no mechanism becomes an empty string, so NamesAMechanism never sees null.
        string mechanism = DoorOperationToken.Unfuse(text).Mechanism ?? string.Empty;
        // Matching is exact and case-sensitive, so "Sliding" or "userdefined" both fall through to
        // the empty result.
        if (!NamesAMechanism(mechanism))
        {
            return string.Empty;
        }

        return mechanism;
    }
}
