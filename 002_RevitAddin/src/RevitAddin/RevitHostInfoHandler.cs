using System.Text.Json;
using Autodesk.Revit.UI;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Answers the host_query get_host_info request with the running Revit
/// version and what the live session holds. It reads the Revit session, so
/// it runs on Revit's API thread.
/// </summary>
public sealed class RevitHostInfoHandler : IHostQueryHandler
{
    private readonly Func<UIApplication?> _uiApp;

    public RevitHostInfoHandler(Func<UIApplication?> uiApp) =>
        _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));

    public string Kind => "host_query";

    /// <summary>
    /// If host_kind is present but is neither a string nor null, GetString throws rather than
    /// returning false.
    /// </summary>
    public bool CanHandle(JsonElement payload) =>
        payload.TryGetProperty("host_kind", out var hostKind) && hostKind.GetString() == "get_host_info";

    public object Handle(JsonElement payload)
    {
        // The UI application can be null before the session is captured. The handler then answers
        // with a placeholder instead of failing.
        var uiApp = _uiApp();
        if (uiApp is null)
        {
            return new HostInfo("Revit (not yet available)", null);
        }
        // With no open document the active document is passed as null.
        return RevitSessionDocument.ReadHostInfo(
            $"Revit {uiApp.Application.VersionNumber} ({uiApp.Application.SubVersionNumber})",
            uiApp.ActiveUIDocument?.Document,
            App.CurrentReverseSession,
            payload);
    }
}
