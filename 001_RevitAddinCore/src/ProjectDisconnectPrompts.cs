namespace RevitAddin.Core;

/// <summary>
/// The wording of the Disconnect Project button: its label, tooltip, confirmation, and the
/// messages it reports when the disconnect cannot be done.
/// </summary>
public static class ProjectDisconnectPrompts
{
    /// <summary>The button's label.</summary>
    public const string ButtonText = "Disconnect\nProject";

    /// <summary>The button's tooltip — what disconnecting does and what saving adds to it.</summary>
    public const string Tooltip =
        "Disconnect this project from Lanlafen AI. Save the project to keep it disconnected.";

    /// <summary>The title of the refusal dialog.</summary>
    public const string RefusalTitle = "Lanlafen AI";

    /// <summary>The confirmation shown before disconnecting.</summary>
    public static readonly OperationConfirmation Confirmation = new(
        "Disconnect this project from Lanlafen AI?",
        "Lanlafen AI stops syncing this project. You can reconnect later.");

    /// <summary>Whether a stamp names a project, so the button can disconnect it.</summary>
    public static bool IsEnabledFor(ProjectBindingData? stamp) => stamp?.BoundProjectId is not null;

    /// <summary>A refusal: this model has no project to disconnect.</summary>
    public static string NotConnected(string documentTitle) =>
        Named(documentTitle) + " is not connected to a Lanlafen AI project, so there is nothing to disconnect.";

    /// <summary>A refusal: this model is not disconnected, so there is nothing to reconnect.</summary>
    public static string NotDisconnected(string documentTitle) =>
        Named(documentTitle) + " is not disconnected from a Lanlafen AI project, so there is nothing to reconnect.";

    /// <summary>The disconnect transaction did not finish as committed, and the model stays connected.</summary>
    public static string DisconnectNotRecorded(string documentTitle, string transactionStatus) =>
        $"Revit did not record the disconnect of {Named(documentTitle)} (transaction {transactionStatus}). "
        + "It is still connected to its Lanlafen AI project.";

    /// <summary>A reconnect handoff named a destination this build does not recognize.</summary>
    public static string UnknownReconnectTarget(string target) =>
        "Lanlafen AI did not understand the reconnect choice '" + target
        + "', so the model was not reconnected. Update the Lanlafen AI add-in, then try again.";

    /// <summary>
    /// A blank or whitespace title falls back to "The active model". Any other title is quoted, so
    /// "Tower" reads as 'Tower'.
    /// </summary>
    private static string Named(string documentTitle) =>
        string.IsNullOrWhiteSpace(documentTitle) ? "The active model" : "'" + documentTitle + "'";
}
