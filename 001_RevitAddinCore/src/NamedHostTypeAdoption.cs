namespace RevitAddin.Core;

/// <summary>Pure host-adoption rules adopt an existing host family type instead of duplicating one. It
/// decides both directions from facts: whether a live type is the named type the design asked for,
/// and whether the design's build-up is already the one that type holds — so an exact assembly match
/// is adopted as-is and only a differing one is revised.</summary>
public static class NamedHostTypeAdoption
{
    /// <summary>Field under which a named-type finding is reported.</summary>
    public const string TypeField = "family_type";

    /// <summary>Largest width difference at which a live layer still matches the design's.</summary>
    private const double LayerWidthToleranceMeters = 0.0001;

    /// <summary>True only when the design names a type, the live host type is that type, and that type
    /// holds the design's build-up. The build-up condition is what keeps the Revit type's materials
    /// authoritative: a design that does not match the named type is revised rather than adopted, so
    /// the per-instance layer operations never run on a type they would have to change instance by
    /// instance.</summary>
    public static bool Adopts(RevitName designTypeName, string? liveTypeName, bool holdsBuildUp)
    {
        // The live name goes through the same FromDsl normalisation as the design name before
        // comparing. An empty design name or a missing live name never adopts.
        if (holdsBuildUp && !designTypeName.IsEmpty && liveTypeName is not null)
        {
            return RevitName.FromDsl(liveTypeName).Equals(designTypeName);
        }

        return false;
    }

    /// <summary>Whether a live type already holds a command's build-up. A stated build-up must match
    /// the live layers in function and width, in order, whatever their materials. Silent or
    /// thickness-only intents hold the build-up whenever the thickness constraint is
    /// satisfied.</summary>
    public static bool HoldsBuildUp(ILayeredHostCommand design,
        IReadOnlyList<ReadMaterialLayer> liveLayers, bool thicknessSatisfied)
    {
        ArgumentNullException.ThrowIfNull(design);
        // Materials are deliberately not compared here; a material difference is reported by
        // MaterialsFinding instead. With no stated layers, only the thickness check decides.
        return design.Layers.Count > 0
            ? HoldsLayers(design.Layers, liveLayers, compareMaterials: false)
            : thicknessSatisfied;
    }

    /// <summary>Builds an inapplicable intent when a named host type's build-up was chosen while its
    /// materials cannot be applied; <see langword="null"/> when none was chosen or already in place.
    /// Names both builds so the person chooses what to do with the choice.</summary>
    public static InapplicableIntent? MaterialsFinding(ILayeredHostCommand design,
        string typeName, IReadOnlyList<ReadMaterialLayer>? liveLayers)
    {
        ArgumentNullException.ThrowIfNull(design);
        // Null live layers fail the match, so a finding is still produced, with an empty kept
        // list.
        if (design.Layers.Count == 0 || HoldsLayers(design.Layers, liveLayers, compareMaterials: true))
        {
            return null;
        }

        var chosen = string.Join(", ", design.Layers.Select(layer => layer.MaterialName.Value));
        var kept = string.Join(", ",
            (liveLayers ?? Array.Empty<ReadMaterialLayer>()).Select(layer => layer.MaterialName));
        return new InapplicableIntent(
            design.SourceName,
            TypeField,
            $"{typeName} with materials {chosen}",
            $"{typeName} with materials {kept}",
            $"the design names {typeName}, which Lanlafen AI keeps as it is (a person's pick or the "
                + "firm's type) and never re-materials; its layers match the design's in function "
                + "and width, not in material. To use the design's materials, change them in Edit Assembly",
            "low");
    }

    /// <summary>True when the live layers match the design's compound structure plan in function and
    /// width, in order, within the width tolerance, and — when materials are compared — in the
    /// chosen materials too. A design with no build-up, or no live layers, never matches.</summary>
    public static bool HoldsLayers(IReadOnlyList<MaterialLayerSpec> designLayers,
        IReadOnlyList<ReadMaterialLayer>? liveLayers, bool compareMaterials)
    {
        ArgumentNullException.ThrowIfNull(designLayers);
        // The live layers are compared with the plan Build produces, not with the raw design
        // layers. The counts must be equal, so an extra or missing live layer fails.
        var designPlan = designLayers.Count == 0 ? null : CompoundStructurePlan.Build(designLayers);
        if (designPlan is null || liveLayers is null || liveLayers.Count != designPlan.Count)
        {
            return false;
        }

        for (var index = 0; index < designPlan.Count; index++)
        {
            var live = liveLayers[index];
            // The live material name is normalised through FromDsl before the ordinal comparison
            // with the plan's name.
            if (compareMaterials
                && !string.Equals(RevitName.FromDsl(live.MaterialName).Value,
                    designPlan[index].MaterialName, StringComparison.Ordinal))
            {
                return false;
            }

            if (MaterialLayerFunctionMapping.TryMapFunction(live.Function).GetValueOrDefault()
                != designPlan[index].FunctionAssignment
                || Math.Abs(live.ThicknessMeters - designPlan[index].WidthMeters) > LayerWidthToleranceMeters)
            {
                return false;
            }
        }

        return true;
    }
}
