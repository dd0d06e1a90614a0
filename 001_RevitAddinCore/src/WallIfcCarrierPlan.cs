using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// The rule that decides which of a wall instance's IFC carrier parameters (base offset, location
/// line, top offset, structural usage, wall kind) FennoRa writes, and which it withholds and why,
/// so every branch can be exercised with no Revit document.
/// </summary>
public static class WallIfcCarrierPlan
{
    public const string BaseOffsetParameter = "FennoRa_WallBaseOffset";
    public const string LocationLineParameter = "FennoRa_WallLocationLine";
    public const string TopOffsetParameter = "FennoRa_WallTopOffset";
    public const string StructuralUsageParameter = "FennoRa_WallStructuralUsage";
    public const string KindParameter = "FennoRa_WallKind";

    /// <summary>Every carrier parameter the plan may write.</summary>
    public static IReadOnlySet<string> StampedParameters { get; } = new HashSet<string>(System.StringComparer.Ordinal)
    {
        BaseOffsetParameter, LocationLineParameter, TopOffsetParameter, StructuralUsageParameter, KindParameter,
    };

    /// <summary>
    /// Whether the instance's IFC export class leaves it an IfcWall: an empty class exports by
    /// category, and any IfcWall class (with or without a predefined type) stays a wall.
    /// </summary>
    public static bool ExportsAsIfcWallFor(string? ifcExportAs) =>
        string.IsNullOrWhiteSpace(ifcExportAs)
        || ifcExportAs.Trim().StartsWith("IfcWall", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The carriers for the design's values. The top offset a person owns stays as Revit holds
    /// it; a structural usage a person changed since FennoRa last wrote it is withheld.
    /// </summary>
    public static WallIfcCarrierDecision Decide(CreateWallCommand command, WallIfcCarrierFacts facts, bool personOwnsTheTop = false)
    {
        System.ArgumentNullException.ThrowIfNull(command);
        System.ArgumentNullException.ThrowIfNull(facts);
        var usageWithheld = facts.LastWrittenStructuralUsage is { Length: > 0 } lastWritten
            && facts.StructuralUsage.Text is { Length: > 0 } live
            && !string.Equals(lastWritten, live, System.StringComparison.Ordinal);
        var usage = usageWithheld ? facts.StructuralUsage.Text! : command.StructuralUsage;
        var topOffset = personOwnsTheTop ? facts.NativeTopOffsetMeters : command.TopOffsetMeters;
        var decision = Plan(facts,
        [
            (BaseOffsetParameter, facts.BaseOffset, null, command.BaseOffsetMeters),
            (LocationLineParameter, facts.LocationLine, command.LocationLineRef, 0.0),
            (TopOffsetParameter, facts.TopOffset, null, topOffset),
            (StructuralUsageParameter, facts.StructuralUsage, usage, 0.0),
            (KindParameter, facts.Kind, command.WallKindName, 0.0),
        ], StructuralSignificanceOf(usage), facts.TopIsLevelConstrained);
        return decision with { StructuralUsageWithheld = usageWithheld };
    }

    /// <summary>
    /// The carriers for the values Revit holds now (base offset, location line, top offset), so
    /// an export reports what the model shows; structural usage and kind are left as stamped.
    /// </summary>
    public static WallIfcCarrierDecision ProjectLive(WallIfcCarrierFacts facts)
    {
        System.ArgumentNullException.ThrowIfNull(facts);
        var carriers = new List<(string, StampParameterReading?, string?, double)>();
        if (facts.NativeBaseOffsetMeters is { } baseOffset)
            carriers.Add((BaseOffsetParameter, facts.BaseOffset, null, baseOffset));
        if (facts.NativeLocationLineIndex is { } index)
            carriers.Add((LocationLineParameter, facts.LocationLine, WallLocationLineMapping.ToDslReference(index), 0.0));
        carriers.Add((TopOffsetParameter, facts.TopOffset, null, facts.NativeTopOffsetMeters));
        return Plan(facts, carriers, null, facts.TopIsLevelConstrained);
    }

    /// <summary>
    /// The finding for carriers that did not land: withheld for a reason other than a person's
    /// edit, or refused by Revit. Null when every carrier landed.
    /// </summary>
    public static InapplicableIntent? UnwrittenCarriers(string sourceName, IReadOnlyList<WallIfcCarrierSkip> skips, IReadOnlyList<string> refused)
    {
        System.ArgumentNullException.ThrowIfNull(skips);
        System.ArgumentNullException.ThrowIfNull(refused);
        var unwritten = skips.Where(skip => skip.Reason is not WallStampSkip.None).Select(skip => skip.ParameterName)
            .Concat(refused).Distinct(System.StringComparer.Ordinal).ToList();
        if (unwritten.Count == 0)
            return null;
        return new InapplicableIntent(
            sourceName, "ifc_export", "IFC carrier parameters written", $"{unwritten.Count} unwritten",
            $"The wall's IFC carrier parameter(s) {string.Join(", ", unwritten)} could not be written; an IFC export carries what they held before.",
            InapplicableIntent.SeverityMedium);
    }

    extension(WallIfcCarrierDecision decision)
    {
        /// <summary>Whether applying the decision writes anything on the wall.</summary>
        public bool WritesAnything =>
            decision.Writes.Count > 0 || decision.StructuralSignificant is not null || decision.TopOffsetWrittenWhileLevelBound is not null;
    }

    private static WallIfcCarrierDecision Plan(
        WallIfcCarrierFacts facts,
        IReadOnlyList<(string Name, StampParameterReading? Reading, string? Text, double Number)> carriers,
        bool? structuralSignificant,
        bool topLevelConstrained)
    {
        // A stacked-wall member carries nothing of its own: every carrier is withheld.
        if (facts.IsStackedWallMember)
            return new WallIfcCarrierDecision([], null,
                carriers.Select(carrier => new WallIfcCarrierSkip(carrier.Name, WallStampSkip.StackedWallMember)).ToList());

        var writes = new List<StampWrite>();
        var skips = new List<WallIfcCarrierSkip>();
        bool? topWritten = null;
        foreach (var (name, reading, text, number) in carriers)
        {
            if (reading is null)
            {
                skips.Add(new WallIfcCarrierSkip(name, WallStampSkip.ParameterMissing));
                continue;
            }
            if (!reading.IsWritable)
            {
                skips.Add(new WallIfcCarrierSkip(name, WallStampSkip.ParameterNotWritable));
                continue;
            }
            var unchanged = text is not null
                ? string.Equals(reading.Text ?? string.Empty, text, System.StringComparison.Ordinal)
                : reading.Number is { } held && System.Math.Abs(held - number) < 1e-9;
            if (unchanged)
                continue;
            // A grouped wall is left as the group holds it.
            if (facts.IsInModelGroup)
            {
                skips.Add(new WallIfcCarrierSkip(name, WallStampSkip.InModelGroup));
                continue;
            }
            writes.Add(new StampWrite(name, text, text is null ? number : 0.0));
            if (name == TopOffsetParameter)
                topWritten = topLevelConstrained;
        }
        return new WallIfcCarrierDecision(writes, facts.IsInModelGroup ? null : structuralSignificant, skips, topWritten);
    }

    /// <summary>Bearing, shear and combined walls are structurally significant; a non-bearing one is not.</summary>
    private static bool? StructuralSignificanceOf(string? usage) => usage switch
    {
        "bearing" or "shear" or "combined" => true,
        "non_bearing" => false,
        _ => null,
    };
}
