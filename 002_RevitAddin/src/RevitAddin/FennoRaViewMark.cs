using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// The ownership test for builder-authored Revit views, provisioned levels and
/// routed walkway elements. Each carries the <see cref="FennoRaStamp.ViewProvisioning"/>
/// entity written at creation, and the reuse paths read that stamp rather than
/// matching the visible name, so unstamped same-named content is left alone.
/// </summary>
internal static class FennoRaViewMark
{
    /// <summary>Schema GUID of the ViewProvisioning marker family.</summary>
    internal static Guid SchemaGuid => FennoRaStamp.ViewProvisioning.SchemaGuid;

    /// <summary>
    /// True when <paramref name="element"/> carries the ViewProvisioning entity
    /// with the value this release writes.
    /// </summary>
    internal static bool MatchesWrittenValue(Element element)
        => FennoRaStamp.ViewProvisioning.MatchesWrittenValue(element);

    /// <summary>
    /// Marks <paramref name="view"/> as builder-authored.
    /// </summary>
    public static void StampViewAuthored(View view) => FennoRaStamp.ViewProvisioning.Stamp(view);

    /// <summary>
    /// True when <paramref name="view"/> carries the builder's ViewProvisioning entity.
    /// </summary>
    public static bool IsViewAuthored(View view) => FennoRaStamp.ViewProvisioning.IsMarked(view);

    // ── Levels ──

    /// <summary>
    /// Marks a builder-provisioned level with the ViewProvisioning entity.
    /// </summary>
    public static void StampLevelProvisioned(Level level) => FennoRaStamp.ViewProvisioning.Stamp(level);

    /// <summary>
    /// True when <paramref name="level"/> carries the ViewProvisioning stamp.
    /// </summary>
    public static bool IsLevelProvisioned(Level level) => FennoRaStamp.ViewProvisioning.IsMarked(level);

    /// <summary>
    /// Marks the element a builder-routed walkway hangs on.
    /// </summary>
    public static void StampWalkRouted(Element headStair) => FennoRaStamp.ViewProvisioning.Stamp(headStair);

    /// <summary>
    /// True when <paramref name="headStair"/> carries the ViewProvisioning stamp.
    /// </summary>
    public static bool IsWalkRouted(Element headStair) => FennoRaStamp.ViewProvisioning.IsMarked(headStair);
}
