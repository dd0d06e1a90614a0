/*
 * Lists the materials and material-related ids an element depends on, and finds or creates a named
 * material with an optional shading appearance. Read lazily yields role-tagged ids from the
 * element's own and painted materials, from the layers of its host type's compound structure and,
 * for a Material, from its assets and fill patterns. ResolveOrCreate reuses, duplicates or creates
 * the material under the appearance-specific name, and Matches compares an existing material
 * against a requested name and appearance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

internal static class RevitMaterialDependencies
{
    /// <summary>
    /// Role tag for the one entry Read yields when a compound layer falls back to the category
    /// material.
    /// </summary>
    internal const string CategoryMaterialRole = "category-material";

    /// <summary>
    /// Roles embed ids with the invariant culture, so they read the same under any locale. Because
    /// this is an iterator, nothing runs, including the category check below, until it is
    /// enumerated.
    /// </summary>
    internal static IEnumerable<(string Role, ElementId MaterialId)> Read(Element element)
    {
        foreach (ElementId id in element.GetMaterialIds(false))
            yield return ("material:" + id.Value.ToString(
                CultureInfo.InvariantCulture), id);
        foreach (ElementId id in element.GetMaterialIds(true))
            yield return ("paint:" + id.Value.ToString(
                CultureInfo.InvariantCulture), id);
        // A host type is read directly and a host instance is read through its type. Any other
        // element skips the layer pass.
        HostObjAttributes? type = element as HostObjAttributes
            ?? (element is HostObject
                ? element.Document.GetElement(element.GetTypeId()) as
                    HostObjAttributes
                : null);
        if (type is not null)
        {
            using CompoundStructure? compound = type.GetCompoundStructure();
            if (compound is not null)
            {
                bool categoryMaterialObserved = false;
                foreach (CompoundStructureLayer layer in compound.GetLayers())
                {
                    string role = "compound-layer:" + layer.LayerId.ToString(
                        CultureInfo.InvariantCulture);
                    yield return (role + ":material", layer.MaterialId);
                    yield return (role + ":deck-profile",
                        layer.DeckProfileId);
                    // A layer whose material id is zero or below falls back to the category
                    // material. That entry is yielded only once, even when several layers lack a
                    // material, and it carries the invalid id when the category has no material.
                    if (layer.MaterialId.Value <= 0 &&
                        !categoryMaterialObserved)
                    {
                        categoryMaterialObserved = true;
                        Category category = element.Category
                            ?? throw new InvalidOperationException(
                                "The compound host's category is unavailable.");
                        yield return (
                            CategoryMaterialRole,
                            category.Material?.Id ?? ElementId.InvalidElementId);
                    }
                }
            }
        }

        if (element is Material material)
        {
            yield return ("appearance-asset", material.AppearanceAssetId);
            yield return ("structural-asset", material.StructuralAssetId);
            yield return ("thermal-asset", material.ThermalAssetId);
            yield return ("surface-foreground-pattern",
                material.SurfaceForegroundPatternId);
            yield return ("surface-background-pattern",
                material.SurfaceBackgroundPatternId);
            yield return ("cut-foreground-pattern",
                material.CutForegroundPatternId);
            yield return ("cut-background-pattern",
                material.CutBackgroundPatternId);
        }
    }
}

internal static class RevitMaterialResolver
{
    /// <summary>
    /// Returns false for a null material. When the material shades from its render appearance, null
    /// is passed as its color, so no shading color is offered for the comparison.
    /// </summary>
    internal static bool Matches(
        Material material,
        string materialName,
        MaterialAppearance? appearance) =>
        material is not null && MaterialAppearance.Holds(
            material.Name,
            new MaterialAppearance(
                material.UseRenderAppearanceForShading
                    ? null
                    : new MaterialColor(
                        material.Color.Red,
                        material.Color.Green,
                        material.Color.Blue),
                material.Transparency),
            materialName,
            appearance);

    /// <summary>Resolves a design-library material by name, creating it in
    /// <paramref name="doc"/>'s Materials table when absent. An <paramref
    /// name="appearance"/> names the material for the resolved color and
    /// opacity: one under that name is reused as is, otherwise the
    /// appearance-specific name is minted, duplicating the library material
    /// the design names when one exists and creating one otherwise, and the
    /// appearance recognized. <see cref="ElementId.InvalidElementId"/> when
    /// <paramref name="materialName"/> is blank.</summary>
    public static ElementId ResolveOrCreate(
        Document doc,
        string materialName,
        MaterialAppearance? appearance = null)
    {
        if (string.IsNullOrWhiteSpace(materialName))
            return ElementId.InvalidElementId;
        string name = appearance?.ResolveName(materialName) ?? materialName;
        IReadOnlyDictionary<string, Material> materials =
            RevitCreatorSupport.MaterialsOf(doc);
        // An existing material under the resolved name is returned unchanged, and its color and
        // transparency are not touched.
        if (materials.GetValueOrDefault(name) is { } existing)
            return existing.Id;
        // Without an appearance, name equals materialName, so a miss above misses here too and a
        // fresh material is created. Both Duplicate and Create modify the document, so a
        // transaction must already be open.
        Material material =
            materials.GetValueOrDefault(materialName)?.Duplicate(name)
            ?? (Material)doc.GetElement(Material.Create(doc, name));
        // The appearance is written only to a newly duplicated or created material. A null color
        // or transparency keeps the duplicated value.
        if (appearance is { } authored)
        {
            material.UseRenderAppearanceForShading = false;
            if (authored.ShadingColor is { } authoredColor)
                material.Color = new Autodesk.Revit.DB.Color(
                    authoredColor.Red,
                    authoredColor.Green,
                    authoredColor.Blue);
            if (authored.Transparency is { } authoredTransparency)
                material.Transparency = authoredTransparency;
        }

        RevitCreatorSupport.RegisterMaterial(doc, material);
        return material.Id;
    }
}
