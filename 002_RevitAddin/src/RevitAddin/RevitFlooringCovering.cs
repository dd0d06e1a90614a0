using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using FloorType = Autodesk.Revit.DB.FloorType;

namespace RevitAddin;

/// <summary>
/// The native-FLOORING contract of a carrier <c>Floor</c>: the carrier probe,
/// native identity and family stamping, geometry verification, and the write
/// and delete gates (DD-589, DD-573, DD-568/570). Account-local; <see
/// cref="SharedParameterStamping"/> and <see cref="RevitSourceWallAssembly"/>
/// are shared with siblings and only consulted from here.
/// </summary>
internal static class RevitFlooringCovering
{
    /// <summary>
    /// Tolerance is in meters and applies after converting Revit's internal feet. A requested
    /// 0.0100 m that reads back as 0.0100001 m differs by 1e-7 m and is refused.
    /// </summary>
    private const double DatumToleranceMeters = 1e-8;

    /// <summary>
    /// A carrier <c>Floor</c>: a floor marked with a <c>CoveringInstance</c>
    /// source and a <c>FloorType</c> family class. A model floor carries
    /// neither marker and is never a covering.
    /// </summary>
    internal static bool IsCarrier(Element element)
    {
        if (element is not Floor)
        {
            return false;
        }
        var version = element.LookupParameter("FennoRa_WallAssembly_Version");
        if (version is
            {
                StorageType: StorageType.Integer,
                HasValue: true
            } &&
            RevitIfcPsetParameters.IsIntegrationParameter(version) &&
            version.AsInteger() == 1 &&
            IntegrationText(element, "FennoRa_WallAssembly_SemanticEntity") == "CoveringInstance")
        {
            // Both markers are read only from integration parameters, and the version must be
            // integer 1; matching texts alone never make a carrier.
            return IntegrationText(element, "FennoRa_CoveringFamily_Class") == "FloorType";
        }
        return false;
    }

    /// <summary>
    /// FLOORING role truth: the carrier's native <c>IfcExportAs</c> and
    /// <c>IfcExportType</c> values (DD-569/570). Type assignability is
    /// deliberately not identity.
    /// </summary>
    internal static bool IsFlooring(Element element)
    {
        if (!IsCarrier(element))
        {
            return false;
        }
        var exportAs = element.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS);
        var exportType = element.get_Parameter(BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE);
        // Both values must match exactly; a missing parameter reads as null and fails.
        return exportAs?.AsString() == "IfcCovering" && exportType?.AsString() == "FLOORING";
    }

    /// <summary>
    /// Whether a floor write may proceed: a FLOORING target or carrier is only
    /// written while native FLOORING writes are enabled and an existing carrier
    /// keeps this source covering's semantic identity.
    /// </summary>
    internal static bool MayWrite(Floor? existing, CreateFloorCommand target, IInapplicableIntentSink? findings)
    {
        var targetFlooring = FlooringCoveringSupport.IsFlooring(target);
        var carrier = existing is not null && IsCarrier(existing);
        // A plain model floor to a plain target bypasses the gate, even while native FLOORING
        // writes are disabled.
        if (!targetFlooring && !carrier)
        {
            return true;
        }
        // When writes are disabled, every FLOORING target or carrier is refused. When enabled, a
        // new floor (no existing element) passes. An existing one passes only if it is a carrier
        // exactly when the target is FLOORING, still reads as native FLOORING, and matches this
        // covering's assembly source.
        var reason = !FlooringCoveringSupport.Enabled
            ? "Native FLOORING writes are disabled. Existing geometry and ownership are retained."
            : existing is null ||
                (targetFlooring == carrier &&
                IsFlooring(existing) &&
                RevitSourceWallAssembly.Matches(
                    existing, target.CoveringFrame?.AssemblySource, "CoveringInstance"))
              ? null
              : "The native floor does not retain this source covering's semantic identity; it is preserved without reassignment.";
        if (reason is null)
        {
            return true;
        }
        // Severity drops to low only for the disabled case; an identity mismatch while enabled is
        // reported high.
        Report(target, reason, findings, FlooringCoveringSupport.Enabled ? "high" : "low");
        return false;
    }

    /// <summary>
    /// A native floor's thickness is its type's compound width. Defining its
    /// thickness means naming an existing type or creating a new one, so this
    /// resolver never invents geometry that nobody asked for.
    /// </summary>
    internal static void RequireType(FloorType type, CreateFloorCommand target)
    {
        if (FlooringCoveringSupport.IsFlooring(target) &&
            !MatchesThickness(type, target.ThicknessMeters))
        {
            throw new InvalidOperationException(
                "The native FloorType does not have the covering's authored thickness; " +
                "provide an exact loaded type or explicit material layers.");
        }
    }

    /// <summary>
    /// Stamp a native floor exactly as the accepted carrier was identified,
    /// then read the values back. Native writability is a fresh fact, not a
    /// type assignment made one line earlier (DD-568).
    /// </summary>
    internal static void StampCreated(Floor floor, CreateFloorCommand command)
    {
        if (!FlooringCoveringSupport.IsFlooring(command))
        {
            return;
        }
        RevitSourceWallAssembly.Stamp(
            floor, command.CoveringFrame?.AssemblySource, "CoveringInstance", "IfcCovering");
        // A missing or read-only parameter is skipped without throwing; the IsFlooring check below
        // is what refuses it.
        if (floor.get_Parameter(BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE) is { IsReadOnly: false, StorageType: StorageType.String } typeParameter)
        {
            typeParameter.Set("FLOORING");
        }
        SharedParameterStamping.SetString(floor, "FennoRa_CoveringFamily_Class", "FloorType");
        // This read-back re-runs the full carrier and export checks, so a predefined type that
        // could not be set, or a marker that did not stick, fails here rather than leaving a
        // half-stamped floor.
        if (!IsFlooring(floor))
        {
            throw new InvalidOperationException(
                "The native floor cannot retain IfcCovering/FLOORING identity.");
        }
        // Family identity comes last because StampFamilyIdentity itself requires IsFlooring to
        // already hold.
        StampFamilyIdentity(floor);
    }

    /// <summary>
    /// Record the floor type's name and the Floors category beside the carrier's
    /// source fingerprint, then read it back (DD-589). Native identity is
    /// verified first: no family datum lands beside an authority that did not
    /// stick.
    /// </summary>
    internal static void StampFamilyIdentity(Floor floor)
    {
        if (!IsFlooring(floor))
        {
            throw new InvalidOperationException(
                "Only a source-marked native FLOORING carries a covering family identity.");
        }
        var encoded = RevitAddin.Core.JsonParameterText.Encode(JsonSerializer.Serialize(
            new { Family = floor.FloorType.Name, Category = new { Name = "Floors" } }));
        SharedParameterStamping.SetString(floor, "FennoRa_CoveringFamily_Data", encoded);
        // The read-back compares the exact encoded text, so any rewrite of the stored value counts
        // as failure.
        if (floor.LookupParameter("FennoRa_CoveringFamily_Data")?.AsString() != encoded)
        {
            throw new InvalidOperationException(
                "The native floor cannot retain its current family identity.");
        }
    }

    /// <summary>
    /// After native writes, a native floor keeps its height offset from its
    /// level and its type's compound width together, each within
    /// <see cref="DatumToleranceMeters"/> (DD-573).
    /// </summary>
    internal static bool VerifyGeometry(
        Floor floor,
        CreateFloorCommand target,
        IInapplicableIntentSink? findings)
    {
        if (!FlooringCoveringSupport.IsFlooring(target))
        {
            return true;
        }
        var offset = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble();
        // A missing height offset parameter refuses the floor. The offset is read in feet and
        // compared in meters, e.g. 0.164042 ft is about 0.05 m against an authored 0.05 m base
        // offset.
        if (MatchesThickness(floor.FloorType, target.ThicknessMeters) &&
            offset is { } height &&
            Math.Abs(RevitCreatorSupport.Meters(height) - target.BaseOffsetMeters) <=
                DatumToleranceMeters)
        {
            return true;
        }
        Report(target,
            "The native floor cannot retain the authored covering base and thickness together; " +
            "the operation is refused without replacing the prior floor.",
            findings);
        return false;
    }

    /// <summary>
    /// The native floor's authored thickness back out of its type's compound
    /// structure, in meters; <c>null</c> when the type carries none.
    /// </summary>
    internal static double? ThicknessMeters(Floor floor)
    {
        var feet = floor.FloorType.GetCompoundStructure()?.GetWidth();
        // A type with no compound structure, or one whose width is zero, yields null rather than
        // 0.
        return feet is > 0
            ? RevitCreatorSupport.Meters(feet.Value)
            : null;
    }

    /// <summary>
    /// DD-570 before the comparison: an existing element bound to a native
    /// flooring whose semantic identity is not this IFC particular's is held
    /// for human judgement and never reclassified. Compatibility affects the
    /// comparison basis only — the coordinator receives this set and holds the
    /// identity back.
    /// </summary>
    internal static void HoldIncompatibleIdentities(
        Document document,
        ModelSnapshot snapshot,
        IReadOnlyDictionary<string, long> byGuid,
        ForwardApplyCoordinator coordinator,
        string documentKey)
    {
        var held = new List<string>();
        foreach (var entity in snapshot.Entities)
        {
            // Unnamed entities are skipped because the binding identity is looked up by entity
            // name.
            if (string.IsNullOrWhiteSpace(entity.Name) || entity.Type != "CoveringInstance")
            {
                continue;
            }
            if (ForwardTranslator.TryParse(entity) is not CreateFloorCommand floor ||
                floor.CoveringFrame is null)
            {
                continue;
            }
            var identity = ElementBindingIdentity.ForSnapshot(snapshot, entity.Name);
            // Only an entity already bound by IFC GlobalId to an incompatible element is held;
            // unbound entities are left to the normal comparison.
            if (byGuid.TryGetValue(identity.IfcGlobalId, out var id) &&
                RevitImportPreBinder.CompatibleElementId(document, id, entity) is null)
            {
                held.Add(identity.IfcGlobalId);
            }
        }
        // All held ids go to the coordinator in one call, and only when at least one was found.
        if (held.Count > 0)
        {
            coordinator.HoldImportUntilAdopted(
                documentKey,
                held,
                "The existing native element does not carry this FLOORING semantic identity; " +
                "it remains observed without automated ownership.");
        }
    }

    /// <summary>
    /// Whether a floor type's compound width is the requested thickness, within
    /// <see cref="DatumToleranceMeters"/>.
    /// </summary>
    private static bool MatchesThickness(FloorType type, double requested)
    {
        var width = type.GetCompoundStructure()?.GetWidth();
        // A type without a compound structure has no width and never matches, so RequireType
        // throws for FLOORING targets on such types.
        return width is { } feet &&
            Math.Abs(RevitCreatorSupport.Meters(feet) - requested) <= DatumToleranceMeters;
    }

    /// <summary>
    /// A text value only off a string-typed Fact-B <c>FennoRa_*</c> integration
    /// parameter; <c>null</c> otherwise.
    /// </summary>
    private static string? IntegrationText(Element element, string name)
    {
        var parameter = element.LookupParameter(name);
        return parameter is { StorageType: StorageType.String } &&
            RevitIfcPsetParameters.IsIntegrationParameter(parameter)
                ? parameter.AsString()
                : null;
    }

    private static void Report(
        CreateFloorCommand target,
        string reason,
        IInapplicableIntentSink? findings,
        string severity = "high")
    {
        findings?.Report(new InapplicableIntent(
            target.SourceName, "create", "apply the authored native FLOORING",
            "preserved without this operation", reason, severity));
    }
}
