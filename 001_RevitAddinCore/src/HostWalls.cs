using System;
using System.Collections.Generic;
using System.Linq;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>What a host type's first sight does.</summary>
/// <param name="StampsAssignment">Whether this resolution assigns the host its first-sight type.</param>
public readonly record struct HostTypeFirstSight(bool StampsAssignment)
{
    /// <summary>
    /// Whether first sight writes anything. This is true exactly when it stamps the assignment.
    /// </summary>
    public bool WritesAnything => StampsAssignment;
}

/// <summary>
/// Decides from stamps, fingerprints and assignments whether a host type's layers came from
/// FennoRa and whether its name is reported. Ids, names and fingerprints are compared ordinally.
/// </summary>
public static class HostTypeProvenance
{
    /// <summary>The wire key that marks a host type without a compound structure.</summary>
    public const string HasCompoundStructureKey = "has_compound_structure";

    /// <summary>
    /// Whether the live type's layers were written by FennoRa. An assignment whose id no longer
    /// matches the live type answers false. When there is no assignment, a type that contradicts
    /// the design also answers false. A stamped fingerprint decides when there is one: it must
    /// match the live layers, and a design build-up restored by undo/redo does not count. A match
    /// answers true with an assignment and null without one. Without a stamp, the assignment's
    /// <c>PlaceholderFingerprint</c> decides. With neither, the answer is false.
    /// </summary>
    public static bool? LayersWrittenByFennoRa(
        HostTypeLayerStamp? typeLayerStamp, string? liveLayerFingerprint, HostTypeAssignment? assignment,
        string? currentTypeUniqueId, bool restoredByUndoRedo, bool typeContradictsDesign = false)
    {
        var assigned = AssignedTypeUniqueId(assignment);
        // With no assignment, only a contradicting type answers false here. With one, a live id
        // that differs ordinally, including a null live id, answers false before any stamp is
        // read.
        if (assigned is null ? typeContradictsDesign
                             : !string.Equals(assigned, currentTypeUniqueId, StringComparison.Ordinal))
            return false;

        // A stamp whose fingerprint is null or empty counts as no stamp, so the placeholder path
        // decides.
        if (typeLayerStamp is { Fingerprint: { Length: > 0 } } stamp)
        {
            // A stamp marked as the design's build-up answers false after undo or redo, even when
            // its fingerprint still matches the live layers.
            if (!string.Equals(stamp.Fingerprint, liveLayerFingerprint, StringComparison.Ordinal)
                || (restoredByUndoRedo && stamp.IsDesignBuildUp))
                return false;
            // Null means the origin is unknown: a matching stamp but no assignment. FirstSight
            // reads exactly this null as a first sight and stamps the assignment.
            return assigned is not null ? true : null;
        }

        // Without a stamp, the fingerprint the assignment remembered decides.
        if (assigned is not null && assignment is { PlaceholderFingerprint: { Length: > 0 } placeholder })
            return string.Equals(placeholder, liveLayerFingerprint, StringComparison.Ordinal);
        // This path answers false, never null, so a type without a stamp never leads to a first
        // sight.
        return false;
    }

    /// <summary>
    /// A stamp's worth: the live layers' fingerprint, and whether they hold the design's layers.
    /// </summary>
    public static HostTypeLayerStamp LayerStamp(
        ILayeredHostCommand? design, IReadOnlyList<ReadMaterialLayer> liveLayers)
        => new(StructureFingerprint.OfLayers(liveLayers),
            design is not null && NamedHostTypeAdoption.HoldsLayers(design.Layers, liveLayers, true));

    /// <summary>
    /// First sight: the origin of the layers is unknown, the design is known and nothing is
    /// assigned yet. In that case the assignment gets stamped.
    /// </summary>
    public static HostTypeFirstSight FirstSight(
        bool? layersWrittenByFennoRa, HostTypeAssignment? assignment, bool designKnown = true) =>
        new(
            layersWrittenByFennoRa is null && designKnown && AssignedTypeUniqueId(assignment) is null);

    /// <summary>
    /// Whether a host's success message carries its live type name. A live name that equals the
    /// design's type name is not shipped. A design that adopts another type always ships it.
    /// With an assignment, the name ships when the live id differs from the assigned one, or when
    /// the live name differs from the assigned name. When no name was assigned, it ships when the
    /// type was not stamped by FennoRa. Without an assignment, the name ships when the type was
    /// not stamped by FennoRa or contradicts the design.
    /// </summary>
    public static bool ShipsTypeName(
        HostTypeAssignment? assignment, string? currentTypeUniqueId, string liveTypeName, bool typeStampedByFennoRa,
        bool typeContradictsDesign = false,
        RevitName designTypeName = default, bool designAdoptsAnotherType = false)
    {
        // The live name already is the design's own type name.
        if (!designTypeName.IsEmpty && RevitName.FromDsl(liveTypeName).Equals(designTypeName))
            return false;

        // A design that adopts another type always reports the live name.
        if (designAdoptsAnotherType)
            return true;

        // An empty assigned id counts as no assignment. For example, assigned and live ids both
        // "A", assigned name "Wall 1" and live name "Wall 2" ship the name. Matching ids with no
        // assigned name fall back to the stamp.
        return assignment is { TypeUniqueId: { Length: > 0 } assignedId }
            ? !string.Equals(assignedId, currentTypeUniqueId, StringComparison.Ordinal)
              || (assignment.Value.TypeName is { Length: > 0 } assignedName
                  ? !string.Equals(assignedName, liveTypeName, StringComparison.Ordinal)
                  : !typeStampedByFennoRa)
            : !typeStampedByFennoRa || typeContradictsDesign;
    }

    /// <summary>
    /// The <c>name</c> (and family) association a host success message ships for its live type.
    /// It is null when <see cref="ShipsTypeName"/> says the name is not shipped. A type without a
    /// compound structure also carries <c>has_compound_structure = false</c>.
    /// </summary>
    public static Dictionary<string, object?>? TypeNameAssociation(
        string liveTypeName, HostTypeAssignment? assignment, string? currentTypeUniqueId,
        bool typeStampedByFennoRa, bool typeContradictsDesign = false,
        RevitName designTypeName = default, bool designAdoptsAnotherType = false, bool hasCompoundStructure = true,
        string liveFamilyName = "")
    {
        if (!ShipsTypeName(assignment, currentTypeUniqueId, liveTypeName, typeStampedByFennoRa,
                typeContradictsDesign, designTypeName, designAdoptsAnotherType))
            return null;
        var association = new Dictionary<string, object?> { ["name"] = liveTypeName };
        RevitTypeParts.Add(association, liveFamilyName, liveTypeName);
        // A type with a compound structure ships no key at all, so a missing key means it has one.
        if (!hasCompoundStructure)
            association[HasCompoundStructureKey] = false; // the shipped form names its absence
        return association;
    }

    /// <summary>
    /// Whether the live type fits this design. A live type named like the design's own type fits.
    /// A design without layers relies on the thickness check. Otherwise the live type's layer
    /// signature must satisfy the design's layers.
    /// </summary>
    public static bool TypeFitsDesign(ILayeredHostCommand design, string liveTypeName, bool thicknessSatisfied)
    {
        System.ArgumentNullException.ThrowIfNull(design);
        System.ArgumentNullException.ThrowIfNull(liveTypeName);
        // A name match fits even when the live layers differ from the design's.
        if (!design.TypeName.IsEmpty && RevitName.FromDsl(liveTypeName).Equals(design.TypeName))
            return true;

        if (design.Layers.Count <= 0)
            return thicknessSatisfied;
        return CompoundStructurePlan.LayerSignatureSatisfied(liveTypeName, design.Layers, null, default, null, null);
    }

    /// <summary>
    /// The fingerprint to remember as a placeholder. It is the live layers' fingerprint, or null
    /// when a stamp already carries one or the design names its type.
    /// </summary>
    public static string? PlaceholderFingerprint(
        HostTypeLayerStamp? typeLayerStamp, bool designNamesType, string? liveLayerFingerprint)
        => typeLayerStamp is { Fingerprint: { Length: > 0 } } || designNamesType
            ? null
            : liveLayerFingerprint;

    /// <summary>Whether a write re-stamps a type whose prior stamp matches its pre-write layers.</summary>
    public static bool RestampsExistingType(HostTypeLayerStamp? priorStamp, string? preWriteFingerprint)
        => priorStamp is { Fingerprint: { Length: > 0 } prior }
           && string.Equals(prior, preWriteFingerprint, StringComparison.Ordinal);

    /// <summary>
    /// Empty ids are treated as null, so every check here sees an empty assignment the same as
    /// none.
    /// </summary>
    private static string? AssignedTypeUniqueId(HostTypeAssignment? assignment)
        => assignment is { TypeUniqueId: { Length: > 0 } id } ? id : null;
}

/// <summary>A loaded family symbol with its category, and whether FennoRa minted it.</summary>
public sealed record CategorizedSymbol(string Name, string FamilyName, string Category, bool MintedByFennoRa)
    : IFamilyIdentity;

/// <summary>
/// Maps how a design got its type to a loaded symbol and to a verdict on the live symbol's
/// identity.
/// </summary>
public static class HostTypeResolution
{
    /// <summary>Who chose this design's type.</summary>
    public static TypeAuthority AuthorityOf(TypeProvenance? provenance) => provenance switch
    {
        TypeProvenance.FennoRaDecidesType => TypeAuthority.FennoRaDecidesType,
        TypeProvenance.PickedMinted => TypeAuthority.PickedMinted,
        TypeProvenance.PickedGeneric or TypeProvenance.PickedLibrary => TypeAuthority.Picked,
        _ => TypeAuthority.Stated,
    };

    /// <summary>
    /// The loaded symbol for a design. Unless FennoRa decides the type, the exact search runs
    /// first. It runs over the whole catalogue for minted picks, and over the symbols FennoRa did
    /// not mint otherwise. A stated type's result stands as is, and so does any result that found
    /// a symbol. Otherwise the loaded generic of the category is chosen.
    /// </summary>
    public static ComponentSymbolChoice<CategorizedSymbol> Choose(
        TypeAuthority authority, string category, IReadOnlyList<CategorizedSymbol> loaded,
        Func<IReadOnlyList<CategorizedSymbol>, ComponentSymbolChoice<CategorizedSymbol>> exact)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        ArgumentNullException.ThrowIfNull(exact);

        if (authority is not TypeAuthority.FennoRaDecidesType)
        {
            // Minted picks search the whole catalogue. Every other pick excludes minted symbols,
            // so it can never resolve to one.
            var picked = exact(authority is TypeAuthority.PickedMinted
                    ? loaded
                    : [.. loaded.Where(symbol => !symbol.MintedByFennoRa)]);
            // A stated type returns its exact result even when no symbol was found. It never falls
            // back to a generic.
            if (authority is TypeAuthority.Stated || picked.Symbol is not null)
                return picked;
        }

        // This is reached when FennoRa decides the type or a pick found nothing. The symbol is
        // null for categories that do not fix the kind.
        return new(
            LoadedGeneric(category, loaded),
            [], []);
    }

    /// <summary>
    /// Whether the live symbol's identity holds for how this design got its type, or null when
    /// that cannot be said.
    /// </summary>
    public static bool? IdentityHolds(
        TypeAuthority authority, IFamilyIdentity live, RevitName family, RevitName typeName)
    {
        ArgumentNullException.ThrowIfNull(live);
        // The answer is never false. A minted pick whose family or type name differs answers null,
        // and so does every other authority.
        return authority switch
        {
            TypeAuthority.FennoRaDecidesType => true,
            TypeAuthority.PickedMinted when live.FamilyName == family.Value && live.Name == typeName.Value => true,
            _ => null,
        };
    }

    // Categories whose Revit type fixes the host's kind.
    private static readonly HashSet<string> _kindFixingCategories = new(StringComparer.Ordinal)
    {
        "Structural Foundations", "Doors", "Windows",
    };

    /// <summary>True for a category whose Revit type fixes the host's kind (foundations, doors, windows).</summary>
    public static bool FixesTheKind(string category) => _kindFixingCategories.Contains(category);

    /// <summary>
    /// A loaded symbol standing behind a design that names no type, or null when none may. Only
    /// kind-fixing categories have one. Symbols FennoRa minted are not eligible. The first one is
    /// taken, ordered by family and then by type.
    /// </summary>
    public static CategorizedSymbol? LoadedGeneric(string category, IReadOnlyList<CategorizedSymbol> loaded)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        // The category must match exactly. Ordinal ordering keeps the choice independent of
        // culture. Symbols equal in family and name keep their input order, since OrderBy is
        // stable.
        return FixesTheKind(category)
            ? loaded
                .Where(symbol => symbol.Category == category && !symbol.MintedByFennoRa)
                .OrderBy(symbol => symbol.FamilyName, StringComparer.Ordinal)
                .ThenBy(symbol => symbol.Name, StringComparer.Ordinal)
                .FirstOrDefault()
            : null;
    }
}

/// <summary>One layer of a host type's compound structure, as read back from Revit.</summary>
public readonly record struct ReadMaterialLayer(string MaterialName, double ThicknessMeters, string Function)
{
    /// <summary>A host layer as read from Revit, named the way the DSL names it, the wire function name on the way out.</summary>
    public static ReadMaterialLayer FromHost(string hostMaterialName, double widthMeters, int functionAssignment)
        => new(MaterialAppearance.BaseName(hostMaterialName), widthMeters,
            MaterialLayerFunctionMapping.ToDslFunction(functionAssignment));
}

/// <summary>
/// A host type's construction, as the execution row publishes it under <see cref="Field"/>.
/// It holds the layers, the shell layer counts, and optionally the Revit year and whether
/// FennoRa wrote the layers.
/// </summary>
public static class HostTypeStructure
{
    /// <summary>
    /// These strings are the wire keys of the published row. Renaming one changes the payload.
    /// </summary>
    public const string Field = "family_type_structure";
    public const string LayersWrittenByFennoRaKey = "layers_written_by_fennora";

    public static Dictionary<string, object?>? BuildStructure(
        IReadOnlyList<ReadMaterialLayer> layers, CoreBoundaryPlan boundary, int? revitYear, bool? layersWrittenByFennoRa)
    {
        // With no layers there is no structure at all. The shell counts and the year are not sent
        // on their own.
        if (layers.Count == 0)
            return null;
        var wire = new List<Dictionary<string, object?>>(layers.Count);
        foreach (var layer in layers)
            wire.Add(new Dictionary<string, object?>
            {
                ["material"] = layer.MaterialName,
                ["thickness_m"] = layer.ThicknessMeters,
                ["function"] = layer.Function,
            });
        var structure = new Dictionary<string, object?>
        {
            ["layers"] = wire,
            ["exterior_shell_layer_count"] = boundary.ExteriorShellLayers,
            ["interior_shell_layer_count"] = boundary.InteriorShellLayers,
        };
        // An absent year or provenance is left out of the payload rather than written as null.
        if (revitYear is { } year)
            structure["revit_year"] = year;
        if (layersWrittenByFennoRa is { } write)
            structure[LayersWrittenByFennoRaKey] = write;
        return structure;
    }
}
