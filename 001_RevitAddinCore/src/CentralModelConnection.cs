/*
 * Supplies the message shown for a model connected to central, a JSON card payload naming the
 * document, and the rule for dropping an attached central-connected document until its card has
 * been shown.
 */
using System.Text.Json;

namespace RevitAddin.Core;

public static class CentralModelConnection
{
    public const string Instruction =
        "Lanlafen AI does not work on a model connected to central, because its changes could sync to your team. " +
        "To use Lanlafen AI, open the model with File > Open > Detach from Central, choose Detach and discard " +
        "worksets, and save it as a new file. A copy that keeps its worksets becomes a new central model when " +
        "you save it, and Lanlafen AI stops again.";

    /// <summary>
    /// The title becomes the single value, so a title of Tower serializes to
    /// {"connectedToCentral":"Tower"}.
    /// </summary>
    public static string CardPayload(string docTitle) =>
        JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["connectedToCentral"] = docTitle,
        });

    // An attached document that is connected to central is dropped unless its card is already shown.
    public static bool DropsAttachedDocument(bool isAttachedDocument, bool connectedToCentral, bool centralCardShown) =>
        isAttachedDocument && connectedToCentral && !centralCardShown;
}
