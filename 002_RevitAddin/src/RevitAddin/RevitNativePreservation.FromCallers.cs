using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>Members the other pieces call and none of them holds, written from those calls.</summary>
internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// The state as the owner's standing views show it: every per-view entry (an object naming its
    /// view by UniqueId) of a view no longer in the owner's document is dropped.
    /// </summary>
    private static string KeepStandingViews(string state, Element owner)
    {
        if (string.IsNullOrEmpty(state) || JsonNode.Parse(state) is not { } root) return state;
        DropGoneViews(root, owner.Document);
        return root.ToJsonString();
    }

    private static void DropGoneViews(JsonNode node, Document document)
    {
        switch (node)
        {
            case JsonArray array:
                for (int index = array.Count - 1; index >= 0; index--)
                {
                    if (array[index] is JsonObject entry && entry["view"] is JsonValue view
                        && view.TryGetValue(out string? uid) && document.GetElement(uid) is not View)
                        array.RemoveAt(index);
                    else if (array[index] is { } item)
                        DropGoneViews(item, document);
                }
                break;
            case JsonObject obj:
                foreach (var (_, value) in obj.ToList())
                    if (value is not null) DropGoneViews(value, document);
                break;
        }
    }

    /// <summary>Whether the element is hosted (as its Revit host reads) by one of the moving owners.</summary>
    private static bool IsHostedByAnyMovingOwner(Element element, IReadOnlySet<long> movingIds) =>
        HostOf(element) is { } host && movingIds.Contains(host);
}

internal sealed partial class RevitNativePreservation
{
    /// <summary>A root parameter is one of the shared IFC root facts (project metadata) the exchange binds.</summary>
    private static bool IsRootParameter(Parameter parameter) =>
        parameter.IsShared && RevitIfcPsetParameters.IsRootParameter(parameter.Definition.Name);

    /// <summary>
    /// The datum's end as the view draws it in 2D: the view-specific curve's end point, its height
    /// taken from <paramref name="origin"/>; null when the view draws no view-specific curve.
    /// </summary>
    private static double[]? DatumEndState(DatumPlane datum, DatumEnds end, View view, double origin)
    {
        Curve? curve = datum.GetCurvesInView(DatumExtentType.ViewSpecific, view).FirstOrDefault();
        if (curve is null) return null;
        XYZ point = curve.GetEndPoint(end == DatumEnds.End0 ? 0 : 1);
        return [point.X, point.Y, point.Z - origin];
    }

    /// <summary>A datum curve's end points, their heights taken from <paramref name="origin"/>.</summary>
    private static double[][] NormalizeSourceElevation(Curve curve, double origin)
    {
        XYZ start = curve.GetEndPoint(0), end = curve.GetEndPoint(1);
        return [[start.X, start.Y, start.Z - origin], [end.X, end.Y, end.Z - origin]];
    }

    /// <summary>
    /// A view's own state: its kind, scale, detail level, template and crop, and its parameters.
    /// </summary>
    private static string ViewState(Element element)
    {
        View view = (View)element;
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            type = view.ViewType.ToString(),
            template = view.IsTemplate,
            viewTemplate = view.ViewTemplateId == ElementId.InvalidElementId
                ? null : view.Document.GetElement(view.ViewTemplateId)?.UniqueId,
            scale = view.Scale,
            detail = view.DetailLevel.ToString(),
            cropActive = view.CropBoxActive,
            parameters = view.Parameters.Cast<Parameter>().OrderBy(parameter => parameter.Id.Value)
                .Select(parameter => ParameterState(parameter)).ToArray(),
        });
    }
}

internal sealed partial class RevitNativePreservation
{
    /// <summary>The state a rail path collapses to when a geometry write left it at its original host offset.</summary>
    private sealed record CollapsedRailPath(bool Unchanged)
    {
        /// <summary>Whether the element is frozen as this marker rather than by its full path.</summary>
        internal bool FreezeElement() => Unchanged;
    }

    /// <summary>A protected reading of a rail or path element: its name, its state and its type.</summary>
    private sealed record ObservationState(string Name, object State, long TypeId);

    /// <summary>
    /// A hosted rail's path elements are regenerated with its railing, so their identities may
    /// change under a write; a rail without a host railing keeps its own path.
    /// </summary>
    private static bool RailingPathIdentityMayBeRegenerated(Autodesk.Revit.DB.Architecture.ContinuousRail rail) =>
        rail.HostRailingId != ElementId.InvalidElementId;

    /// <summary>Whether every main path of the rail is one of the rail's declared dependents.</summary>
    private bool RailPathsAreDeclaredDependents(Autodesk.Revit.DB.Architecture.ContinuousRail rail, RailPathIndex paths)
    {
        if (paths.MainPaths.GetValueOrDefault(rail.UniqueId) is not { Count: > 0 } mains) return false;
        var dependents = DependentsOf(rail).ToHashSet();
        return mains.All(uid => _document.GetElement(uid) is { } path && dependents.Contains(path.Id));
    }
}

internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// A level's protected state under "level", as the section readback and the re-elevated
    /// comparison read it: its elevation and how each overridable view draws it. An elevation
    /// edit's state drops the absolute elevation and draws the datum from it.
    /// </summary>
    private string Levels(Element level, bool normalizeElevation = false) =>
        System.Text.Json.JsonSerializer.Serialize(new { level = LevelState((Level)level, normalizeElevation) });
}

internal sealed partial class RevitNativePreservation
{
    /// <summary>The parameter a bound element carries its server GUID in: the IFC GUID the binding writes.</summary>
    internal static readonly BuiltInParameter ServerGuidParameter = BuiltInParameter.IFC_GUID;
}

internal sealed partial class RevitNativePreservation
{
    /// <summary>What a rigid plan translation may change: the element's point, line or sketch.</summary>
    private static readonly ElementField[] RigidTranslation = [ElementField.Position, ElementField.Line, ElementField.Sketch];

    /// <summary>
    /// Observes an element a rigid translation moves: its placement is released, everything else
    /// of it and of what it carries must read as before.
    /// </summary>
    internal Observation Observe(Element root) => Observe(root, RigidTranslation);

    /// <summary>
    /// Splits the elements deleted while binding parameters (after <paramref name="deletedBefore"/>)
    /// into Revit's own deletions, which are recorded as this pass's deletions, and the rest, which
    /// are returned for the pass to refuse. Without the pass-entry census none is Revit's own.
    /// </summary>
    internal IReadOnlyList<long> RecordRevitsOwnDeletions(IEnumerable<long> deletedBefore, IEnumerable<long> deletedAfter)
    {
        if (TypesAtEntry is not { } types || InstancesAtEntry is not { } instances)
            return deletedAfter.Except(deletedBefore).Distinct().Order().ToArray();
        var (revitsOwn, remaining) = NativeEffectDisposition.PartitionRevitsOwnDeletions(deletedBefore, deletedAfter,
            id => types.Contains(id) || instances.Contains(id),
            id => _added.Contains(id) || _created.ContainsKey(id),
            id => BareRecordsAtEntry?.GetValueOrDefault(id)!);
        RecordDeleted(revitsOwn);
        return remaining;
    }

    /// <summary>
    /// Checks a committed wall batch before its walls are recorded as created: every receipt must
    /// name a wall still in the document under its unique id, of a kind preservation can observe.
    /// </summary>
    internal void VerifyCreatedWallBatch(IReadOnlyList<CreateResult> receipts)
    {
        foreach (var receipt in receipts)
        {
            if (_document.GetElement(new ElementId(receipt.ElementId)) is not Wall wall
                || receipt.UniqueId is { } uid && wall.UniqueId != uid)
                throw new InvalidOperationException($"The committed wall batch has no wall {receipt.ElementId} under its receipt.");
            if (!KnownProfile(wall))
                throw new InvalidOperationException($"The new wall {receipt.ElementId} has no qualified preservation profile.");
        }
    }
}
