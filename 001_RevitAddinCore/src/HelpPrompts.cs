/*
 * Fixed labels, tooltips and About-dialog text for the Help panel, plus one method that builds the
 * About version line from two build versions.
 */
namespace RevitAddin.Core;

/// <summary>
/// Shared Help-panel copy for the pane webview and native Revit dialogs.
/// </summary>
public static class HelpPrompts
{
    public const string ProductTourButtonText = "Walkthrough";
    public const string ProductTourTooltip =
        "Opens the Lanlafen AI walkthrough in the Lanlafen AI pane.";

    /// <summary>
    /// The \n breaks the button label onto two lines.
    /// </summary>
    public const string FeedbackButtonText = "Send\nFeedback";
    public const string FeedbackTooltip = "Tell the Lanlafen AI team what went wrong or what you need.";
    public const string FeedbackRequestKind = "feedback_request";

    public const string AboutButtonText = "About";
    public const string AboutTooltip = "Show which Lanlafen AI build is running.";
    public const string AboutTitle = "About Lanlafen AI";
    public const string AboutHeading = "Lanlafen AI for Revit";
    public const string AboutLegal =
        "All use of this Software is subject to the Terms of Use in the Software " +
        "License Agreement accepted upon installation of this Software and/or " +
        "packaged with the Software.\n\n" +
        "Lanlafen AI is a registered trademark of Lanlafen AI Corporation. All other " +
        "brand names, product names or trademarks belong to their respective holders.\n\n" +
        "Autodesk and Revit are registered trademarks of Autodesk, Inc. in the " +
        "USA and other countries. Lanlafen AI is not affiliated with, endorsed by, or " +
        "sponsored by Autodesk, Inc.";

    /// <summary>
    /// A raw string literal, so the JSON quotes need no escaping; the value is a complete message
    /// object.
    /// </summary>
    public const string ProductTourRequestJson = """{"type":"product_tour_request"}""";

    public static string AboutDetails(string payloadVersion, string loaderVersion)
    {
        string payload = BuildProvenance.DisplayVersion(payloadVersion);
        string loader = BuildProvenance.DisplayVersion(loaderVersion);
        string version = string.Equals(payload, loader, StringComparison.Ordinal)
            ? payload
            : payload + " (via " + loader + ")";
        return "Version " + version + "\n\n© 2026 Lanlafen AI. All rights reserved.";
    }
}
