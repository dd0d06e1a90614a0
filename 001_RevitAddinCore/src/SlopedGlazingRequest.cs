using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// The accepted request that produces one sloped-glazing assembly (project-ekn.8).
///
/// This request carries an independent U bay width and V panel height per
/// slope, together with mullion sizes and the panel statement, each
/// combination its own family type.
///
/// A <c>null</c> spacing defers that axis to Revit.
/// </summary>
public sealed record SlopedGlazingRequest(
    double? USpacingMeters,
    double? VSpacingMeters,
    double MullionWidthMeters,
    double MullionDepthMeters,
    CurtainPanelStatement Panel)
{
    /// <summary>
    /// One shared family variant across every wall this request produces (or
    /// changes). A swapped grid alignment is deliberately distinguishable so
    /// the wall changer can reject it.
    /// </summary>
    public string VariantName(RevitName requested, bool swapsAxes = false)
    {
        // An empty requested name falls back to the fixed default family name.
        string family = requested.IsEmpty
            ? "Lanlafen AI Sloped Glazing"
            : requested.Value;
        // Field order and format feed the digest, so reordering them renames every variant. A null
        // spacing is written "none" and never collides with a number.
        string sizes = string.Join(
            ",",
            Size(USpacingMeters),
            Size(VSpacingMeters),
            Size(MullionWidthMeters),
            Size(MullionDepthMeters),
            Size(Panel.OffsetMeters),
            Size(Panel.ThicknessMeters));
        // Material and appearance signature are appended only when a material is set. Without one,
        // the string is the six sizes alone.
        if (Panel.MaterialName is not null)
        {
            sizes = string.Concat(
                sizes,
                ",",
                Panel.MaterialName,
                ",",
                Panel.Appearance?.Signature);
        }

        // The suffix changes the digest, so a swapped-axes variant never shares a name with the
        // unswapped one.
        if (swapsAxes)
        {
            sizes += ",native-grid-axes-swapped";
        }

        return RevitNameSanitizer.Sanitize($"{family} ({MullionTypeSpecs.Digest(sizes)})");
    }

    /// <summary>
    /// True when a host already framed under <paramref name="live"/> still holds
    /// this request's framing, ignoring both spacings.
    /// </summary>
    public bool FramingHeldBy(SlopedGlazingRequest? live)
    {
        // Both sides drop their spacings, so Same sees two nulls and treats them as equal. Only
        // mullions and panel decide the result.
        return live is not null
            && this with { USpacingMeters = null, VSpacingMeters = null }
                is var spacingFree
            && spacingFree.HeldBy(live with { USpacingMeters = null, VSpacingMeters = null });
    }

    /// <summary>
    /// The live panel is wrapped as a type record with id 0 and tested against this request's
    /// panel.
    /// </summary>
    public bool HeldBy(SlopedGlazingRequest? live) =>
        live is not null
        && Same(USpacingMeters, live.USpacingMeters)
        && Same(VSpacingMeters, live.VSpacingMeters)
        && Same(MullionWidthMeters, live.MullionWidthMeters)
        && Same(MullionDepthMeters, live.MullionDepthMeters)
        && FramingTypeResolution.PanelHolds(
            new CurtainPanelTypeRecord(
                0,
                live.Panel.Name,
                live.Panel.OffsetMeters,
                live.Panel.ThicknessMeters,
                live.Panel.MaterialName,
                live.Panel.Appearance),
            Panel);

    /// <summary>
    /// One display shape for the work and panels statements' typed values.
    /// </summary>
    public Dictionary<string, object?> ToDslValue(
        SlopedGlazingRequest? accepted = null)
    {
        Dictionary<string, object?> value = new()
        {
            ["u_spacing"] = Length(USpacingMeters),
            ["v_spacing"] = Length(VSpacingMeters),
            ["mullion_width"] = Length(MullionWidthMeters),
            ["mullion_depth"] = Length(MullionDepthMeters),
            ["panel_type"] = new Dictionary<string, object?>
            {
                ["name"] = Panel.Name,
                ["offset"] = Panel.OffsetMeters,
                ["thickness"] = Panel.ThicknessMeters
            }
        };
        // The accepted request had a material and this one has none, so an explicit null exports
        // the removal instead of leaving the key out.
        if (Panel.MaterialName is null && accepted?.Panel.MaterialName is not null)
        {
            value["panel_material"] = null;
        }

        // A material draft is exported when nothing was accepted, when the accepted panel had no
        // material, or when the accepted material no longer holds.
        if (Panel.MaterialName is { } material
            && MaterialAcceptanceNeeded(accepted, material))
        {
            Dictionary<string, object?> draft = new()
            {
                ["name"] = MaterialAppearance.BaseName(material)
            };
            if (Panel.Appearance?.Transparency is { } transparency)
            {
                // Transparency is scaled by 100, for example 35 becomes 0.35.
                draft["transparency"] = transparency / 100.0;
            }

            if (Panel.Appearance?.ShadingColor is { } shading)
            {
                draft["shading_color"] = new Dictionary<string, byte>
                {
                    ["red"] = shading.Red,
                    ["green"] = shading.Green,
                    ["blue"] = shading.Blue
                };
            }

            value["panel_material"] = draft;
        }

        return value;
    }

    bool MaterialAcceptanceNeeded(
        SlopedGlazingRequest? accepted,
        string material)
    {
        return accepted?.Panel.MaterialName is null || !MaterialHeldBy(accepted.Panel);
    }

    bool MaterialHeldBy(CurtainPanelStatement accepted)
    {
        // The record takes the accepted offset and thickness, so only name, material and
        // appearance can make the material count as not held.
        return FramingTypeResolution.PanelHolds(
            new CurtainPanelTypeRecord(
                0,
                Panel.Name,
                accepted.OffsetMeters,
                accepted.ThicknessMeters,
                Panel.MaterialName,
                Panel.Appearance),
            accepted);
    }

    static object? Length(double? meters) =>
        meters is { } value
            ? new Dictionary<string, double> { ["value"] = value }
            : null;

    // Both absent, or both present and matching within the parameter plan's
    // tolerance.
    static bool Same(double? requested, double? held)
    {
        // Null against null matches, and null against any value does not. Two values match only
        // within SymbolParamPlan's tolerance.
        if (requested is not { } wanted)
        {
            return held is null;
        }

        return held is { } value && SymbolParamPlan.Matches(wanted, value);
    }

    /// <summary>
    /// Invariant culture keeps the size text, and so the variant name, the same on every locale.
    /// </summary>
    static string Size(double? meters) =>
        meters is { } value
            ? MullionTypeSpecs.Micrometers(value)
                .ToString(CultureInfo.InvariantCulture)
            : "none";
}
