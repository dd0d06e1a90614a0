namespace RevitAddin.Core;

/// The facts <see cref="LevelResolution.PickIndex"/> needs about one existing level, lifted out of the
/// Revit API so the rule is exercisable without an <c>Autodesk.Revit.DB.Level</c> (which cannot be
/// constructed in a test). The addin builds these from <c>Level</c>s; the rule never sees the API.
///
/// <paramref name="Name"/> is the authored identity — an empty name (no story intent) matches nothing
/// by name. <paramref name="Id"/> is Revit's live integer id, the final tie-break. <paramref name="Uid"/>
/// is the stable cross-document identity ("" when unread). <paramref name="IsMonitoringLinkElement"/>
/// marks a level that Revit reports through a linked model's monitoring element: an identity match
/// through such a claimant is filtered by <c>MonitoredLevels.TrustedClaimants</c>.
public readonly record struct LevelCandidate(
    string Name,
    double ElevationFeet,
    long Id,
    string Uid = "",
    bool IsMonitoringLinkElement = false);
