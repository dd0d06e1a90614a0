namespace RevitAddin.Core.Wire;

using System.Text.Json.Serialization;

/// <summary>
/// Represents how the user opened the feedback dialog.
/// </summary>
[JsonConverter(typeof(FeedbackClientDiagnosticsOriginJsonConverter))]
public enum FeedbackClientDiagnosticsOrigin
{
    /// <summary>
    /// The user opened feedback from the chat.
    /// </summary>
    Chat,

    /// <summary>
    /// The user opened the feedback action from the Revit ribbon.
    /// </summary>
    Ribbon,
}
