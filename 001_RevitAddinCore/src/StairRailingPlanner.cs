using System.Globalization;
using System.Linq;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>The railing type picked for a rail, with the type's stated height when it carries one.</summary>
public sealed record RailingTypePick(string TypeName, double? StatedHeightMeters)
{
    /// <summary>True when the plan named a declared <c>FamilyTypeKey</c> the library could not
    /// supply, so a nearest-height type was kept instead.</summary>
    public bool DeclaredTypeUnavailable { get; init; }
}

/// <summary>
/// Choosing which railing family/type a <c>CreateRailing</c> intent should place, and describing
/// as a /plan/check finding when the pick cannot honour the request. A Revit railing's height
/// comes from its type, and a shared type is never edited to match a request, so a type within
/// <see cref="HeightMismatchToleranceMeters"/> of the request is taken as the height, while a
/// type beyond it still builds but is reported with its own height.
/// </summary>
public static class StairRailingPlanner
{
    /// <summary>The tolerance, m, within which a type's stated height is taken as the requested
    /// height.</summary>
    public const double HeightMismatchToleranceMeters = 0.001;

    /// <summary>
    /// Grip diameters up to this favour open (non-panel, non-glass) railing types.
    /// </summary>
    private const double ThinPipeRailMaxMeters = 0.060;

    /// <summary>The declared type when the library holds it, otherwise the railing-category
    /// entry nearest to the requested height.</summary>
    public static RailingTypePick PickRailingType(
        FamilyLibrary library,
        RailingPlan plan) =>
        Pick(library, plan, entry => IsRailingCategory(entry.Category));

    /// <summary>Among already-placed railings' types: the declared type when present, otherwise
    /// the same nearest-height order over the whole pool.</summary>
    public static RailingTypePick PickAmongRailingTypes(
        FamilyLibrary railingTypes,
        RailingPlan plan) =>
        Pick(railingTypes, plan, _ => true);

    /// <summary>
    /// Both public pickers share this method. isRailing filters only the nearest-height fallback
    /// and never the declared-name lookup.
    /// </summary>
    private static RailingTypePick Pick(
        FamilyLibrary library,
        RailingPlan plan,
        Func<FamilyLibraryEntry, bool> isRailing)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(plan);
        // A library with no entries list is treated as empty, so the fallback then yields null
        // rather than throwing.
        var entries = library.Entries ?? Array.Empty<FamilyLibraryEntry>();

        // An empty key counts as no declaration: nothing is searched by name and
        // DeclaredTypeUnavailable is never set.
        if (plan.FamilyTypeKey is { IsEmpty: false, Value: var declared })
        {
            // The plan names a type the stair's ordinary railing constructor may reference.
            FamilyLibraryEntry named = entries.FirstOrDefault(e =>
                string.Equals(e.Family, declared, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(e.TypeName, declared, StringComparison.OrdinalIgnoreCase));
            // The first entry whose family or type name matches, ignoring case, wins. This holds
            // even outside the railing category, and its height is not weighed.
            if (named is not null)
            {
                return PickOf(named);
            }
        }

        // Reached when nothing was declared or the declared name matched no entry.
        var nearest = Nearest(
            entries.Where(isRailing), plan.HeightMeters, plan.Kind, plan.GripDiameterMeters, plan.BalusterSpacingMeters);
        // The flag is set only when a fallback exists. With no candidates the result stays null,
        // which TypeFinding reports as no type at all.
        return nearest is not null && plan.FamilyTypeKey is { IsEmpty: false }
            ? nearest with { DeclaredTypeUnavailable = true }
            : nearest;
    }

    /// <summary>The railing type of handrail height nearest to 0.914 m when the library offers
    /// one; null otherwise.</summary>
    public static RailingTypePick PickWallFlushHandrail(FamilyLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);
        // Entries without a readable numeric height are dropped here, so the nearest search below
        // only ranks measured types.
        var entries = (library.Entries ?? Array.Empty<FamilyLibraryEntry>())
            .Where(e => IsRailingCategory(e.Category) && TryReadHeight(e, out double height) && RailSidePlan.IsHandrailHeight(height))
            .ToArray();
        // No grip or baluster spacing is passed, so the open-railing preference never applies to
        // this pick.
        return Nearest(entries, RailSidePlan.HandrailTargetHeightMeters, "handrail");
    }

    /// <summary>The /plan/check finding for a railing the document cannot honour: no type at
    /// all, a type whose stated height differs from the request by more than
    /// <see cref="HeightMismatchToleranceMeters"/>, or a declared type that was unavailable.
    /// Null when the pick honours the request.</summary>
    public static InapplicableIntent TypeFinding(
        CreateRailingCommand rail,
        RailingTypePick pick)
    {
        ArgumentNullException.ThrowIfNull(rail);
        // Invariant "F3" keeps the finding text independent of culture, e.g. 0.9 becomes "0.900".
        string declared = $"a {rail.RailingKind} type {rail.HeightMeters.ToString("F3", CultureInfo.InvariantCulture)} m tall";
        if (rail.FamilyTypeKey is { IsEmpty: false, Value: var named })
        {
            declared += $", named '{named}'";
        }
        // A null pick means no candidate survived, so this finding comes before any height
        // comparison.
        if (pick is null)
        {
            return new InapplicableIntent(
                rail.SourceName, "type", declared, "no railing type in the document",
                "the document offers no railing type to build this rail with", "high");
        }

        // A request height of zero or less, or a type with no stated height, skips this
        // comparison. Such picks are reported only when the declared type was unavailable. A type
        // shorter than requested gets "high", a taller one "low".
        if (rail.HeightMeters > 0
            && pick.StatedHeightMeters is { } knownHeight
            && HeightMismatch(knownHeight, rail.HeightMeters))
        {
            return new InapplicableIntent(
                rail.SourceName, "type", declared,
                $"{pick.TypeName}, {knownHeight.ToString("F3", CultureInfo.InvariantCulture)} m tall",
                (pick.DeclaredTypeUnavailable ? "the declared railing type is unavailable; " : "")
                    + "a Revit railing's height comes from its type, and a shared type is never edited to match",
                knownHeight < rail.HeightMeters ? "high" : "low");
        }

        // The height is within tolerance or unknown here, so only an unavailable declared type
        // still yields a finding.
        return pick.DeclaredTypeUnavailable
            ? new InapplicableIntent(
                rail.SourceName, "type", declared, pick.TypeName,
                "the declared railing type is unavailable; the nearest available type is kept instead",
                "low")
            : null;
    }

    private static RailingTypePick Nearest(
        IEnumerable<FamilyLibraryEntry> candidates,
        double targetHeightMeters,
        string kind,
        double? gripDiameterMeters = null,
        double? balusterSpacingMeters = null)
    {
        // A null spacing makes the lifted comparison false. A grip of 0.05 m turns the preference
        // on; 0.08 m, zero or null leave it off unless balusters are spaced.
        bool preferNonPanel = gripDiameterMeters is > 0 and <= ThinPipeRailMaxMeters
            || balusterSpacingMeters > 0;
        // Height distance decides first, and the later keys only break exact ties, so an open
        // railing never beats a panel type of nearer height. OrderBy is stable, so complete ties
        // keep library order.
        FamilyLibraryEntry best = candidates
            .OrderBy(e => HeightScore(e, targetHeightMeters))
            // Thin grips or spaced balusters favour open railings over panel/glass types.
            .ThenBy(e => preferNonPanel && IsPanelRailing(e))
            .ThenByDescending(e => KindMatches(e, kind))
            .ThenByDescending(e => e.IsDefault)
            .FirstOrDefault();
        return best is null ? null : PickOf(best);
    }

    /// <summary>
    /// These are plain substring tests on both names, ignoring case, so any name containing "panel"
    /// or "glass" counts.
    /// </summary>
    private static bool IsPanelRailing(FamilyLibraryEntry entry) =>
        entry.TypeName.Contains("panel", StringComparison.OrdinalIgnoreCase)
        || entry.TypeName.Contains("glass", StringComparison.OrdinalIgnoreCase)
        || entry.Family.Contains("panel", StringComparison.OrdinalIgnoreCase)
        || entry.Family.Contains("glass", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// StatedHeightMeters is null when the entry has no numeric "height" parameter, which exempts
    /// the pick from the mismatch check in TypeFinding.
    /// </summary>
    internal static RailingTypePick PickOf(FamilyLibraryEntry entry) =>
        new(entry.TypeName, TryReadHeight(entry, out double height) ? height : null);

    /// <summary>True when a type's stated height and the request's height differ by more than
    /// <see cref="HeightMismatchToleranceMeters"/> (1 mm) — strictly: exactly the tolerance is
    /// within it.</summary>
    public static bool HeightMismatch(double knownHeightMeters, double requestedHeightMeters) =>
        Math.Abs(knownHeightMeters - requestedHeightMeters) > HeightMismatchToleranceMeters;

    // "Railings" and similar category names all contain "railing".
    private static bool IsRailingCategory(string category) =>
        category.Contains("railing", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Infinity sorts entries without a height after every measured one.
    /// </summary>
    private static double HeightScore(FamilyLibraryEntry entry, double targetHeightMeters) =>
        TryReadHeight(entry, out double height) ? Math.Abs(height - targetHeightMeters) : double.PositiveInfinity;

    private static bool TryReadHeight(FamilyLibraryEntry entry, out double height)
    {
        height = 0;
        // Only a JSON number counts. A height stored as a string such as "0.9" is treated as
        // absent, and height stays 0 whenever false is returned.
        if (entry.Params is { } p
            && p.TryGetValue("height", out JsonElement el)
            && el.ValueKind is JsonValueKind.Number
            && el.TryGetDouble(out height))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A substring in either name counts; Nearest uses this only as a tie-break.
    /// </summary>
    private static bool KindMatches(FamilyLibraryEntry entry, string kind) =>
        entry.Family.Contains(kind, StringComparison.OrdinalIgnoreCase)
        || entry.TypeName.Contains(kind, StringComparison.OrdinalIgnoreCase);
}
