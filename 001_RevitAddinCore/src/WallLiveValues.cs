using System;
using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// The two live Revit parameters a wall's design values travel through — Base Offset and Location
/// Line — and the rule that decides when FennoRa writes one and when it leaves the value Revit holds.
///
/// A value that already agrees with the design is never written. Otherwise it is written when the
/// change originates from a person, or when Revit still holds the value FennoRa wrote last; any other
/// live value is left as it is and reported as a divergence.
/// </summary>
public static class WallLiveValues
{
    public const string BaseOffsetField = "base_offset";

    public const string LocationLineReferenceField = "location_line_reference";

    /// <summary>
    /// How far Revit's stored value may sit from the design's and still agree with it: one millimetre.
    /// </summary>
    public const double ToleranceMeters = 0.001;

    /// <summary>
    /// What a wall's Base Offset is: Revit's value where it differs from the design's, otherwise the
    /// design's.
    /// </summary>
    public static double OffsetMeters(double designMeters, double? liveMeters) =>
        liveMeters is { } live && !Agree(live, designMeters) ? live : designMeters;

    /// <summary>
    /// What a wall's location line is, named in the design language the plan steps speak.
    /// </summary>
    public static string? LocationLineReference(string? design, int? liveIndex) =>
        liveIndex is { } index && index != WallLocationLineMapping.ToRevitIndex(design)
            && WallLocationLineMapping.FromRevitIndex(index) is { } named
            ? named
            : design;

    /// <summary>
    /// Decides whether the design's Base Offset is written over the live value or left as a person
    /// set it.
    /// </summary>
    public static WallLiveValueWrite DecideBaseOffset(
        double designMeters,
        double? liveMeters,
        double? lastWrittenMeters,
        bool personOwnsTheBase,
        WriteIntent intent)
    {
        // A missing live value, or one within 1 mm of the design, is never written. For example,
        // design 0.5 and live 0.5008 agree.
        if (liveMeters is not { } live || Agree(live, designMeters))
        {
            return WallLiveValueWrite.NothingToWrite;
        }

        // When a person owns the base constraint, the stored Base Offset never counts as the value
        // FennoRa wrote last.
        return WriteUnlessHumanHeld(
            intent,
            !personOwnsTheBase && lastWrittenMeters is { } written && Agree(live, written));
    }

    public static WallLiveValueWrite DecideLocationLineReference(
        string? design,
        int? liveIndex,
        string? lastWritten,
        WriteIntent intent)
    {
        // A null or unknown design name counts as index 0 (wall_centerline), so a live index of 0
        // agrees with it.
        if (liveIndex is not { } index || index == WallLocationLineMapping.ToRevitIndex(design))
        {
            return WallLiveValueWrite.NothingToWrite;
        }

        return WriteUnlessHumanHeld(
            intent,
            lastWritten is not null && index == WallLocationLineMapping.ToRevitIndex(lastWritten));
    }

    /// <summary>
    /// Why Revit shows a wall's Base Offset as something other than what the design wrote; null where
    /// the two agree. Severity low.
    /// </summary>
    public static InapplicableIntent? BaseOffsetDivergence(
        string element,
        double designMeters,
        double? liveMeters,
        bool personOwnsTheBase)
    {
        var live = OffsetMeters(designMeters, liveMeters);
        // An exact comparison is sound here because OffsetMeters returns the design value itself
        // whenever the two agree.
        if (live == designMeters)
        {
            return null;
        }

        return Divergence(
            element,
            BaseOffsetField,
            "Base Offset",
            Meters(designMeters),
            Meters(live),
            actualValue: live,
            whyFennoRaLeftIt: personOwnsTheBase
                ? "A person moved this wall's Base Constraint in Revit, and FennoRa leaves the Base Offset measured from a person's level as it is"
                : LastWriteRule("Base Offset"));
    }

    public static InapplicableIntent? LocationLineReferenceDivergence(
        string element,
        string? design,
        int? liveIndex)
    {
        var held = LocationLineReference(design, liveIndex);
        // A live index outside the named range yields the design name, so it reports no
        // divergence.
        if (string.Equals(held, design, StringComparison.Ordinal))
        {
            return null;
        }

        return Divergence(
            element,
            LocationLineReferenceField,
            "Location Line",
            design,
            held,
            actualValue: null,
            whyFennoRaLeftIt: LastWriteRule("Location Line"));
    }

    /// <summary>
    /// Human-originated intent always writes. Otherwise the value is written only when Revit still
    /// holds FennoRa's last write; any other value is HumanHeld.
    /// </summary>
    private static WallLiveValueWrite WriteUnlessHumanHeld(WriteIntent intent, bool revitHoldsLastWrite) =>
        intent == WriteIntent.HumanOriginated || revitHoldsLastWrite
            ? WallLiveValueWrite.Write
            : WallLiveValueWrite.HumanHeld;

    /// <summary>
    /// The bound is inclusive, so a difference of exactly 1 mm still agrees.
    /// </summary>
    private static bool Agree(double liveMeters, double designMeters) =>
        Math.Abs(liveMeters - designMeters) <= ToleranceMeters;

    private static string LastWriteRule(string parameterLabel) =>
        "FennoRa changes a wall's " + parameterLabel + " only while Revit still holds the value FennoRa wrote last and lets it be changed";

    private static InapplicableIntent Divergence(
        string element,
        string field,
        string parameterLabel,
        string? requested,
        string? actual,
        double? actualValue,
        string whyFennoRaLeftIt) => new(
        element,
        field,
        requested,
        actual,
        $"the design sets this wall's {parameterLabel} to {requested}, but in Revit it is {actual}. {whyFennoRaLeftIt}, and a {parameterLabel} edited in Revit does not reach the design, so the two "
        + "stay different until one is changed to match the other. The wall's IFC export carries Revit's value.",
        "low",
        actualValue,
        null,
        null);

    /// <summary>
    /// Example: 0.5 gives "0.5 m" and 1.23456 gives "1.235 m", with a '.' separator under every
    /// culture.
    /// </summary>
    private static string Meters(double meters) => meters.ToString("0.###", CultureInfo.InvariantCulture) + " m";
}
