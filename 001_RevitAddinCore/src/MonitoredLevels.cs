namespace RevitAddin.Core;

/// <summary>
/// Levels that monitor a linked model's level carry the same Revit Uid as the level they monitor,
/// so an identity match by Uid is decided among the trusted claimants only.
/// </summary>
public static partial class MonitoredLevels
{
    /// <summary>
    /// The claimants an identity match may land on: those that do not monitor a link element; when
    /// every claimant monitors one, each is the document's only carrier of the Uid and all stay.
    /// Order is kept.
    /// </summary>
    public static IEnumerable<T> TrustedClaimants<T>(IEnumerable<T> claimants, Func<T, bool> isMonitoringLinkElement)
    {
        ArgumentNullException.ThrowIfNull(claimants);
        ArgumentNullException.ThrowIfNull(isMonitoringLinkElement);
        var all = claimants.ToList();
        var own = all.Where(claimant => !isMonitoringLinkElement(claimant)).ToList();
        return own.Count > 0 ? own : all;
    }
}
