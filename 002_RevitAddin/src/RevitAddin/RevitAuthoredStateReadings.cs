using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>Every qualified element's authored-state reading, taken once
/// before an apply's first write.
///
/// Readings are retaken after each apply group commits, for every element the
/// group wrote. Ids that could not be read are recorded, and a comparison over
/// an element without a matching reading gives no answer.
///
/// Rolling back to a mark restores each retaken reading's prior value, text or
/// absence.</summary>
internal sealed class RevitAuthoredStateReadings
{
    /// <summary>
    /// This is a coarse collector filter only. IsRead narrows it further: only rooms among spatial
    /// elements, only hosted instances or title blocks among family instances, and no automatic
    /// sketch dimensions.
    /// </summary>
    private static readonly Type[] QualifiedClasses =
    [
        typeof(Autodesk.Revit.DB.Dimension),
        typeof(Autodesk.Revit.DB.SpotDimension),
        typeof(Autodesk.Revit.DB.Wall),
        typeof(Autodesk.Revit.DB.Floor),
        typeof(Autodesk.Revit.DB.SpatialElement),
        typeof(Autodesk.Revit.DB.FamilyInstance),
    ];

    private readonly Autodesk.Revit.DB.Document _document;
    private readonly Dictionary<long, (string Uid, string Json)> _readings = new();
    /// <summary>
    /// Each retake keeps the id and the reading it replaced, with null meaning there was none.
    /// RollBackTo pops entries from the end.
    /// </summary>
    private readonly List<(long Id, (string Uid, string Json)? Prior)> _retaken = [];
    private readonly List<long> _unread = [];

    private RevitAuthoredStateReadings(Autodesk.Revit.DB.Document document) => _document = document;

    internal int ReadCount { get; private set; }

    internal IReadOnlyList<long> Unread => _unread;

    /// <summary>The ids holding a reading right now.</summary>
    internal IReadOnlyCollection<long> ReadIds => _readings.Keys;

    /// <summary>How many retakes have been recorded so far: the point
    /// <see cref="RollBackTo"/> restores to.</summary>
    internal int Mark => _retaken.Count;

    /// <summary>The element kinds whose authored state is read and compared:
    /// dimensions, walls, floors, rooms, hosted family instances and title
    /// blocks.</summary>
    internal static bool IsQualified(Autodesk.Revit.DB.Element element) =>
        element is Autodesk.Revit.DB.Dimension
            or Autodesk.Revit.DB.Wall
            or Autodesk.Revit.DB.Floor
            or Autodesk.Revit.DB.Architecture.Room
            || element is Autodesk.Revit.DB.FamilyInstance { Host: Autodesk.Revit.DB.HostObject }
            || RevitNativePreservation.IsTitleBlock(element);

    /// <summary>What this run reads of qualified ones: every one except an
    /// automatic sketch dimension.</summary>
    internal static bool IsRead(Autodesk.Revit.DB.Element element) =>
        IsQualified(element) && !RevitNativeObjectFacts.IsAutomaticSketchDimension(element);

    /// <summary>Reads every read qualified element now in <paramref name="document"/>.</summary>
    internal static RevitAuthoredStateReadings Take(Autodesk.Revit.DB.Document document)
    {
        var readings = new RevitAuthoredStateReadings(document);
        var reader = new RevitNativePreservation(document);
        using var collector = new Autodesk.Revit.DB.FilteredElementCollector(document);
        foreach (var element in collector.WhereElementIsNotElementType()
                     .WherePasses(new Autodesk.Revit.DB.ElementMulticlassFilter(QualifiedClasses))
                     .Where(IsRead))
        {
            // The count includes elements whose read then failed. Those land in the unread list,
            // not in the readings.
            readings.ReadCount++;
            try
            {
                // The unique id is kept so that a later element reusing this numeric id gets no
                // comparison.
                readings._readings[element.Id.Value] = (element.UniqueId, Read(reader, element));
            }
            catch (Exception)
            {
                // Unread, by any failure.
                readings._unread.Add(element.Id.Value);
            }
        }

        return readings;
    }

    /// <summary>A comparison against the readings, with a fresh reader: null
    /// where the element has no matching reading or cannot be read.</summary>
    internal Func<Autodesk.Revit.DB.Element, bool?> Comparison()
    {
        // A new reader for each comparison, so nothing this reader caches is shared with the one
        // that took the readings.
        var reader = new RevitNativePreservation(_document);
        return element =>
        {
            // No comparison (null) for an unqualified kind, a missing reading, or an id now held
            // by a different element.
            if (!IsQualified(element) || !_readings.TryGetValue(element.Id.Value, out var before) || before.Uid != element.UniqueId)
                return null;
            try
            {
                return ReadFresh(reader, element) == before.Json;
            }
            catch (Exception)
            {
                // Unreadable now: no comparison.
                return null;
            }
        };
    }

    /// <summary>Names why one element's reading differs: the first changed
    /// fact, else the reason there is no comparison.</summary>
    internal string Explain(Autodesk.Revit.DB.Element element)
    {
        if (!IsQualified(element))
            return "its kind has no authored-state reader";
        if (!_readings.TryGetValue(element.Id.Value, out var before) || before.Uid != element.UniqueId)
            return "no authored-state reading of it was taken before the write";
        string now;
        try
        {
            now = ReadFresh(new RevitNativePreservation(_document), element);
        }
        catch (Exception exception)
        {
            return "its authored state could not be read: " + exception.Message;
        }

        // The JSON is parsed only when the texts differ. The first differing path is reported,
        // rooted at "state".
        if (now == before.Json)
            return "its authored state reads as before";
        using var beforeDocument = JsonDocument.Parse(before.Json);
        using var afterDocument = JsonDocument.Parse(now);
        var difference = NativeStateDifference.First(beforeDocument.RootElement, afterDocument.RootElement, "state");
        return $"authored state changed at {difference.Path} (before={difference.Before}, after={difference.After})";
    }

    /// <summary>Retakes the reading of each id a group committed, recording
    /// the prior reading for <see cref="RollBackTo"/>.</summary>
    internal void Retake(IEnumerable<long> committedIds)
    {
        var reader = new RevitNativePreservation(_document);
        foreach (var id in committedIds)
        {
            // The prior reading is removed first. If the element is gone, no longer read, or fails
            // to read, it is left without a reading, and comparisons on it give null.
            _retaken.Add((id, _readings.Remove(id, out var prior) ? prior : null));
            try
            {
                var element = _document.GetElement(new Autodesk.Revit.DB.ElementId(id));
                if (element is not null && IsRead(element))
                    _readings[id] = (element.UniqueId, Read(reader, element));
            }
            catch (Exception exception)
            {
                Log.Warning("[apply] qualified element {Id} could not be read again after a committed write; a flag on it still needs a contract: {Reason}", id, exception.Message);
            }
        }
    }

    /// <summary>Retakes the readings of a carry's elements, leaving no history
    /// to roll back to.</summary>
    internal void RetakeForCarry(IEnumerable<long> ids)
    {
        Retake(ids);
        // This clears the whole history, not just this carry's. A mark taken earlier then restores
        // nothing.
        _retaken.Clear();
    }

    internal void RollBackTo(int mark)
    {
        // Walks newest to oldest, so an id retaken twice ends with its earliest prior. For
        // example, if id 7 was retaken at entries 2 and 4, rolling back to 2 applies entry 4 and
        // then entry 2.
        for (var index = _retaken.Count - 1; index >= mark; index--)
        {
            var (id, prior) = _retaken[index];
            if (prior is { } value)
                _readings[id] = value;
            else
                _readings.Remove(id);
        }

        // The guard is needed because a mark above the count, as after a carry, would give
        // RemoveRange a negative count.
        if (mark < _retaken.Count)
            _retaken.RemoveRange(mark, _retaken.Count - mark);
    }

    /// <summary>The element whose association is read; one no longer valid is refused.</summary>
    internal static RequiredReading RequiredElement(Autodesk.Revit.DB.Element element) =>
        element is { IsValidObject: true }
            ? new RequiredReading(element)
            : throw new InvalidOperationException("The element to read is no longer in the document.");

    /// <summary>A reading of one element that must still be in the document.</summary>
    internal readonly record struct RequiredReading(Autodesk.Revit.DB.Element Element)
    {
        /// <summary>
        /// What ties the element to its context, by unique id so that renaming the level leaves it
        /// as it was: its level, its host (a railing's or an instance's), and with
        /// <paramref name="ownerHostedViews"/> the view that owns it; null when it has none of them.
        /// </summary>
        internal string? Association(bool ownerHostedViews)
        {
            var document = Element.Document;
            string? Uid(Autodesk.Revit.DB.ElementId id) =>
                id == Autodesk.Revit.DB.ElementId.InvalidElementId ? null : document.GetElement(id)?.UniqueId;
            var level = Uid(Element.LevelId);
            var host = Element switch
            {
                Autodesk.Revit.DB.Architecture.Railing railing => Uid(railing.HostId),
                Autodesk.Revit.DB.FamilyInstance { Host: { } instanceHost } => instanceHost.UniqueId,
                _ => null,
            };
            var view = ownerHostedViews ? Uid(Element.OwnerViewId) : null;
            return level is null && host is null && view is null
                ? null
                : JsonSerializer.Serialize(new { level, host, view });
        }
    }

    /// <summary>One element's full reading, through the reader's cache.</summary>
    private static string Read(RevitNativePreservation reader, Autodesk.Revit.DB.Element element)
        => reader.ReadFullCached(element);

    private static string ReadFresh(RevitNativePreservation reader, Autodesk.Revit.DB.Element element)
        => reader.ReadMetadata(element, new HashSet<Guid>());
}
