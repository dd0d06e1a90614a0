/*
 * Decides whether an existing framing or curtain panel type can be reused, a new one minted from a
 * base type, or the request refused. PlanPanel tests each system panel type against the statement
 * with PanelHolds, then passes the results to Plan along with the sanitized name and the
 * digest-suffixed name from PanelVariantName. Plan falls back to the variant name only when types
 * under the requested name exist but none of them matches.
 */
namespace RevitAddin.Core;

/// <summary>
/// Holds says whether this existing type already matches what the design states.
/// </summary>
public readonly record struct FramingTypeCandidate(long Id, string Name, bool Holds);

public sealed record CurtainPanelTypeRecord(
    long Id,
    string Name,
    double OffsetMeters,
    double ThicknessMeters,
    string? MaterialName = null,
    MaterialAppearance? Appearance = null);

public static class FramingTypeResolution
{
    public static FramingTypePlan Plan(
        string requestedName,
        string variantName,
        IReadOnlyList<FramingTypeCandidate> candidates,
        long? baseTypeId,
        string noBaseReason)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // The requested name is tried before the variant. A name with no types at all ends the
        // search, so the variant is reached only when the requested name is taken by non-matching
        // types. For example, if 'P' exists but does not hold and 'P (x)' is absent, the result is
        // Mint(base, 'P (x)').
        foreach (string name in new[] { requestedName, variantName })
        {
            FramingTypeCandidate[] named = candidates.Where(candidate => candidate.Name == name).ToArray();
            // Several types may share a name; the first one that holds wins.
            int holder = Array.FindIndex(named, candidate => candidate.Holds);
            if (holder >= 0)
            {
                return new FramingTypePlan.Use(named[holder].Id);
            }

            if (named.Length == 0)
            {
                // A free name is minted from the base type; with no base, the caller's reason is
                // returned.
                return baseTypeId is { } baseId
                    ? new FramingTypePlan.Mint(baseId, name)
                    : new FramingTypePlan.Refuse(noBaseReason);
            }
        }

        // Reached only when both names are taken by types that do not match.
        return new FramingTypePlan.Refuse(
            $"the types '{requestedName}' and '{variantName}' exist but neither is what the design states; they are left as they are");
    }

    public static FramingTypePlan PlanPanel(
        CurtainPanelStatement panel,
        IReadOnlyList<CurtainPanelTypeRecord> systemPanels,
        long? baseTypeId)
    {
        ArgumentNullException.ThrowIfNull(panel);
        ArgumentNullException.ThrowIfNull(systemPanels);

        FramingTypeCandidate[] candidates = systemPanels
            .Select(type => new FramingTypeCandidate(type.Id, type.Name, PanelHolds(type, panel)))
            .ToArray();

        return Plan(
            RevitNameSanitizer.Sanitize(panel.Name),
            PanelVariantName(panel),
            candidates,
            baseTypeId,
            "neither the wall's own panels nor the curtain type's Curtain Panel is a live panel type with an Offset and a Thickness to duplicate");
    }

    /// <summary>
    /// The panel's own name with a digest of its offset, thickness, and material behind it, as for a
    /// mullion. A panel may leave its Revit material to stay that of the system type it copies.
    /// </summary>
    public static string PanelVariantName(CurtainPanelStatement panel)
    {
        ArgumentNullException.ThrowIfNull(panel);

        var name = RevitNameSanitizer.Sanitize(panel.Name);
        var parameters = MullionTypeSpecs.Micrometers(panel.OffsetMeters)
            + "," + MullionTypeSpecs.Micrometers(panel.ThicknessMeters);
        // Without a material, the digest covers only offset and thickness.
        if (panel.MaterialName is not null)
        {
            parameters += "," + panel.MaterialName + "," + panel.Appearance?.Signature;
        }

        // Sanitized again because the digest suffix is added after the first pass.
        return RevitNameSanitizer.Sanitize(name + " (" + MullionTypeSpecs.Digest(parameters) + ")");
    }

    public static bool PanelHolds(CurtainPanelTypeRecord type, CurtainPanelStatement panel)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(panel);

        // A panel with no material name matches whatever material the type carries.
        return SymbolParamPlan.Matches(type.OffsetMeters, panel.OffsetMeters)
            && SymbolParamPlan.Matches(type.ThicknessMeters, panel.ThicknessMeters)
            && (panel.MaterialName is null
                || MaterialAppearance.Holds(
                    type.MaterialName, type.Appearance, panel.MaterialName, panel.Appearance));
    }
}
