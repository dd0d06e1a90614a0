namespace RevitAddin.Core;

/// <summary>
/// An element that monitors an element of a linked model belongs to that link's coordination: the
/// add-in never writes or adopts it. An element whose monitoring is not known is not held.
/// </summary>
public static class MonitoredElementRule
{
    /// <summary>Whether the element is kept from writes: only when it is known to monitor a link element.</summary>
    public static bool Blocks(bool? monitorsLinkElement) => monitorsLinkElement == true;

    /// <summary>Whether a created placement may not be adopted as the add-in's own element.</summary>
    public static bool RefusesAdoption(CreateResult result) => Blocks(result.MonitorsLinkElement);
}
