using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Selected-document reach for record readers. Native preservation already
/// admits grouped parts and mapped component host contacts; unavailable scope
/// never becomes a partial answer.
/// </summary>
internal sealed class AcceptedEntryReadFrom
{
    private Document document;
    /// <summary>
    /// A null value records a failed reach, so later calls return it without trying the read again.
    /// </summary>
    private readonly Dictionary<long, string[]?> _reaches = new();

    public AcceptedEntryReadFrom(Document document) => this.document = document;

    public IReadOnlyCollection<string> Of(Element element)
    {
        string[]? reach = ReachOf(element);
        // Any unavailable reach empties the whole answer rather than returning the ids read so
        // far.
        if (reach is null) return Array.Empty<string>();
        List<string> ids = reach.ToList();
        Element? host = Host(element);
        if (host is not null)
        {
            string[]? hostReach = ReachOf(host);
            // A host whose reach fails also discards the element's own reach.
            if (hostReach is null) return Array.Empty<string>();
            ids.AddRange(hostReach);
        }

        // Destructive parts lie outside the reach of the element and its host;
        // a host read alone would omit them.
        foreach (long partId in RevitReplacementProtection.DestructiveParts(
            document, element))
        {
            string? partUid = document.GetElement(new ElementId(partId))?.UniqueId;
            // A part that no longer resolves empties the answer instead of being skipped.
            if (partUid is null) return Array.Empty<string>();
            ids.Add(partUid);
        }
        return ids;
    }

    // An admitted parent carries the whole group reach; a rejected or pending
    // read is remembered as one typed failure and never widens by reference.
    private string[]? ReachOf(Element element)
    {
        if (_reaches.TryGetValue(element.Id.Value, out string[]? known)) return known;
        try
        {
            return _reaches[element.Id.Value] =
                RevitNativePreservation.Reach(document, element)
                    .Select(part => part.UniqueId).ToArray();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
        {
            return _reaches[element.Id.Value] = null;
        }
    }

    // The carrier whose reach joins that of a hosted or attached element,
    // kept only when it is one of the checkpoint instance classes.
    private Element? Host(Element element) => element switch
    {
        Wall wall => RevitWallCladdingPatchGeometry.PatchHost(wall),
        FamilyInstance fi => fi.Host,
        Opening op => op.Host,
        WallFoundation wf => document.GetElement(wf.WallId),
        Railing rl when rl.HasHost => document.GetElement(rl.HostId),
        _ => null,
    } is { } carrier
        && RevitAddin.Core.CheckpointTouches.InstanceClasses.Contains(
            carrier.GetType().Name)
        ? carrier
        : null;
}
