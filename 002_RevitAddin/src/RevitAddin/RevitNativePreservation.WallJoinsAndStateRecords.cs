/*
 * Part of the native preservation class for one transaction-owned document. It picks out carried
 * bookkeeping records whose dependent neighbours around a wall are only owned walls, and it checks
 * exchange parameters by name, shared flag and GUID. Painted faces and positive element references
 * are gathered into scan accumulators passed by ref. OwnedWallJoinRecords hands a caller-supplied
 * dependents cache to PartsOf, so each element's dependents are fetched from Revit once per cache.
 * The closing records hold metadata release sets, creation-entry censuses and per-element
 * protected state.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>Native preservation boundary for one transaction-owned Revit document.</summary>
internal sealed partial class RevitNativePreservation
{
    /// <summary>Selects carried collectable records whose dependent neighbors beside the wall are all owned walls.</summary>
    private IEnumerable<long> OwnedWallJoinRecords(
        Element rider,
        IReadOnlySet<long> carried,
        Func<long, bool> owned,
        Dictionary<long, HashSet<long>> partsOf)
    {
        // Non-walls and walls without a model bounding box yield nothing, since there is no region
        // in which to look for neighbours.
        if (rider is not Wall wall
            || wall.get_BoundingBox(null) is not { } bounds)
            return [];
        // Only carried ids that still resolve to an element with collectable bookkeeping facts are
        // considered.
        var candidates = carried
            .Where(id => _document.GetElement(new ElementId(id)) is { } element
                && RevitNativeObjectFacts.CollectableBookkeepingFacts(element) is not null)
            .ToArray();
        if (candidates.Length == 0)
            return [];
        // The wall's box is widened by BesideToleranceFeet, so elements that merely touch or sit
        // just beside the wall still count as neighbours.
        using var near = new BoundingBoxIntersectsFilter(
            new Outline(bounds.Min, bounds.Max), BesideToleranceFeet);
        // Element types and the wall itself are excluded; the wall's own dependents do not decide
        // ownership.
        var neighbors = new FilteredElementCollector(_document)
            .WhereElementIsNotElementType()
            .WherePasses(near)
            .Where(other => other.Id != wall.Id)
            .ToArray();
        return candidates.Where(id =>
        {
            // A neighbour matches when the candidate is among its dependents, unless the neighbour
            // is the candidate record itself.
            var matches = neighbors.Where(
                    neighbor => neighbor.Id.Value != id && PartsOf(neighbor, partsOf).Contains(id))
                .ToArray();
            // A candidate needs at least one match, and every match must be an owned Wall; for
            // example, a record that depends on owned wall 3 and on floor 9 is rejected because of
            // the floor.
            return matches.Length > 0 && matches.All(element =>
                element is Wall && owned(element.Id.Value));
        }).ToArray();
    }

    private static HashSet<long> PartsOf(Element element, Dictionary<long, HashSet<long>> partsOf)
    {
        // On a cache miss all dependents are fetched with no filter and stored under the element
        // id, so later candidates reuse the set.
        if (!partsOf.TryGetValue(element.Id.Value, out var direct))
            partsOf[element.Id.Value] = direct = [.. element.GetDependentElements(null)
                .Select(id => id.Value)];
        return direct;
    }
    private string StableRepresentation(Reference reference)
    {
        return reference.ConvertToStableRepresentation(_document);
    }
    /// <summary>Accepts only the declared exchange parameters, never a hostile same-name one.</summary>
    internal static bool IsDeclaredExchangeParameter(Parameter parameter)
    {
        // A parameter with the right name that is not shared, or whose GUID differs from the one
        // derived from that name, is refused.
        return parameter.IsShared
            && RevitIfcPsetParameters.IsRootParameter(parameter.Definition.Name)
            && parameter.GUID == RevitIfcPsetParameters.DeterministicGuid(
                parameter.Definition.Name);
    }
    private string ReadInsertPlacement(Element part)
    {
        // Only the InsertPlacement reader is supplied; every other argument is fixed at null or
        // false.
        return Read(part, InsertPlacement, null, null, null,
            false, false, null, false, null, null,
            null, false, null, false, false);
    }

    /// <summary>Records the painted material of a face under its stable reference.</summary>
    private static void CollectPaintedFace(Face face, ref PaintedFaceScan a)
    {
        // Unpainted faces add nothing to the scan.
        if (!a.document.IsPainted(a.element.Id, face))
        {
            return;
        }
        // A painted face without a reference fails the whole scan instead of being left out.
        var reference = face.Reference ?? throw new InvalidOperationException(
            "A painted face has no stable reference.");
        a.painted.Add(new PaintedFace(
            reference.ConvertToStableRepresentation(a.document),
            a.document.GetPaintedMaterial(a.element.Id, face)!.Value));
    }
    /// <summary>Records a concrete (positive) element id.</summary>
    private static void CollectReference(ElementId id, ref ReferenceScan a)
    {
        // Zero and negative ids are skipped, which leaves out the invalid id and built-in ids.
        if (id.Value > 0L)
        {
            a.references.Add(id.Value);
        }
    }

    /// <summary>Metadata that must survive only while concrete retained state uses it.</summary>
    internal sealed record MetadataRelease(
        IReadOnlySet<Guid> Schemas,
        IReadOnlySet<Guid> Parameters,
        IReadOnlySet<long> Builtins)
    {
        /// <summary>Merges release obligations discovered from different collected records.</summary>
        internal static MetadataRelease Union(MetadataRelease? first, MetadataRelease? second)
            => first is null ? second! : second is null ? first : new(
                first.Schemas.Union(second.Schemas).ToHashSet(),
                first.Parameters.Union(second.Parameters).ToHashSet(),
                first.Builtins.Union(second.Builtins).ToHashSet());
    }

    /// <summary>
    /// Plane and Datum are optional and stay null when not observed.
    /// </summary>
    private sealed record RailPathObservation(
        string HostUid, string RailUid, string ElementUid, RailingPathOffset Offset,
        RailPlaneFrame? Plane = null, RailDatumObservation? Datum = null);

    /// <summary>Distinguishes unused Revit definitions from exposed authored creation entries.</summary>
    internal sealed record CreationEntryCensus(
        IReadOnlySet<long> Types,
        IReadOnlySet<long> Instances,
        IReadOnlyDictionary<long, NativeEffectFacts> BareRecords);

    /// <summary>Captures the preservation contract and state text for one top-level retained element.</summary>
    internal sealed record ProtectedState(
        long Id,
        string Uid,
        Func<Element, string> Read,
        string State,
        NativeEffectFacts? NativeFacts = null,
        IReadOnlyDictionary<string, string>? SectionWitnesses = null,
        bool WithinRoundOff = false);
}
