using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// One recognition rule for source links that Revit's public Monitor utilities populate. Outbound
/// creation and inbound side-effect capture deliberately share this helper so the two directions
/// cannot classify overlapping/contained elements differently.
/// </summary>
internal static class RevitMonitoredElements
{
    /// <summary>
    /// Both directions must call this one check, so changing it changes creation and capture alike.
    /// </summary>
    internal static bool IsMonitoring(Element element) => element.IsMonitoringLinkElement();
}
