/*
 * Captures native element state for recovery in time-limited slices, then serializes it to JSON.
 * RecoveryContextRead first enumerates elements and picks as roots those outside the managed set
 * that pass HasOwnedStorageOtherThan, reading a dependency state for each. It then hands the roots
 * to RecoveryClosureRead, which walks references breadth-first and collects states keyed by
 * UniqueId. Progress lives in the enumerator and the closure, so repeated ReadSlice calls resume
 * until Complete is set with either Json or Reason.
 */
using System.Reflection;
using System.Text.Json;
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    internal sealed class RecoveryContextRead
    {
        private readonly RevitNativePreservation _reader;
        /// <summary>
        /// Held across calls so each slice continues the enumeration where the previous one
        /// stopped.
        /// </summary>
        private readonly IEnumerator<Element> _elements;
        private readonly IReadOnlySet<string> _managed;
        private readonly ISet<string> _readWhole;
        /// <summary>
        /// Stays null until root enumeration finishes, and ReadSlice uses that to know the roots
        /// phase is over.
        /// </summary>
        private RecoveryClosureRead? _closure;
        private readonly List<ProtectedState> _roots = [];
        internal RecoveryContextRead(RevitNativePreservation reader, IEnumerable<Element> elements, IReadOnlySet<string> managed, ISet<string> readWhole)
        { _reader = reader; _elements = elements.GetEnumerator(); _managed = managed; _readWhole = readWhole; }
        internal bool Complete { get; private set; }
        internal string? Json { get; private set; }
        internal string? Reason { get; private set; }

        /// <summary>
        /// Call repeatedly until Complete; each call stops as soon as expired returns true and
        /// continues on the next call.
        /// </summary>
        internal void ReadSlice(Func<bool> expired, PassPhaseTimes? phases = null)
        {
            // Once finished, later calls leave Json or Reason unchanged.
            if (Complete) return;
            try
            {
                if (_closure is null)
                {
                    while (_elements.MoveNext())
                    {
                        var row = _elements.Current;
                        if (!_managed.Contains(row.UniqueId) && HasOwnedStorageOtherThan(row))
                        {
                            var dependency = _reader.ReadRecoveryDependency(row);
                            _roots.Add(new(row.Id.Value, row.UniqueId, _reader.ReadRecoveryDependency, dependency));
                        }
                        // Checked after every element, so a slice can end mid-enumeration and the
                        // next call resumes with MoveNext.
                        if (expired()) return;
                    }
                    _elements.Dispose(); phases?.Mark("capture.context.roots"); _closure = new(_reader, _roots, _readWhole);
                    if (expired()) return;
                }
                while (_closure.ReadNext())
                    if (expired()) return;
                phases?.Mark("capture.context.closure");
                // Phase ids are cached on the reader, so later reads reuse them instead of
                // querying the document again.
                _reader._recoveryPhases ??= _reader.RecoveryDocument.Phases.Cast<Phase>().Select(phase => phase.UniqueId).ToArray();
                Json = JsonSerializer.Serialize(new RecoveryObservation("owned-auxiliary-v1",
                    AcceptedCheckpointEvidence.ProtectedStates(_closure.States), _reader._recoveryPhases, [], null));
                phases?.Mark("capture.context.serialize"); Complete = true;
            }
            catch (Exception exception) { _elements.Dispose(); Reason = "Auxiliary native scope requires measured adoption: " + exception.Message; Complete = true; }
        }
    }

    /// <summary>
    /// Breadth-first walk from the root elements that records the state of each element reached,
    /// keyed by UniqueId.
    /// </summary>
    private sealed class RecoveryClosureRead
    {
        private readonly RevitNativePreservation _reader;
        private readonly Queue<Element> _pending;
        private readonly HashSet<long> _roots;
        private readonly ISet<string>? _readWhole;
        internal Dictionary<string, string> States { get; }
        /// <summary>
        /// Element ids already dequeued, so duplicates and reference cycles are processed once.
        /// </summary>
        private readonly HashSet<long> _visited = new();

        internal RecoveryClosureRead(RevitNativePreservation reader, IReadOnlyList<ProtectedState> original, ISet<string>? readWhole)
        {
            _reader = reader; _readWhole = readWhole;
            // Seeded with the root states; ToDictionary throws if two roots share a Uid.
            States = original.ToDictionary(row => row.Uid, row => row.State, StringComparer.Ordinal);
            _pending = new(original.Select(row => reader.RecoveryDocument.GetElement(new ElementId(row.Id))));
            _roots = [.. original.Select(row => row.Id)];
        }

        /// <summary>
        /// Returns false only when the queue is empty; a skipped or leaf element still returns true
        /// so the caller keeps looping.
        /// </summary>
        internal bool ReadNext()
        {
            if (!_pending.TryDequeue(out var element)) return false;
            if (!_visited.Add(element.Id.Value)) return true;
            if (!States.ContainsKey(element.UniqueId))
            {
                // Dependency states are cached on the reader by element id, so an element met
                // again in a later closure is not read twice.
                if (!_reader._recoveryDependencies.TryGetValue(element.Id.Value, out var dependency))
                {
                    dependency = _reader.ReadRecoveryDependency(element);
                    _reader._recoveryDependencies.Add(element.Id.Value, dependency);
                }
                States.Add(element.UniqueId, dependency);
            }
            // References are followed only from read-whole elements (also added to the caller's
            // set) and roots; other elements end their branch here.
            if (IsReadWhole(element)) _readWhole?.Add(element.UniqueId);
            else if (!_roots.Contains(element.Id.Value)) return true;
            var references = _reader.ReadRecoveryReferences(element);
            // Category material states overwrite any state already stored under the same UniqueId.
            foreach (var (uid, state) in references.CategoryMaterials) States[uid] = state;
            foreach (var id in references.Ids) Add(new ElementId(id));
            return true;
        }

        /// <summary>
        /// Ids of zero or below are ignored; a missing element throws, which ReadSlice turns into
        /// Reason.
        /// </summary>
        private void Add(ElementId id)
        { if (id.Value <= 0) return; _pending.Enqueue(_reader.RecoveryDocument.GetElement(id) ?? throw new InvalidOperationException("A cold recovery dependency is missing.")); }
    }
    private sealed partial record RecoveryObservation;
    /// <summary>
    /// Result of ReadRecoveryReferences: ReadNext enqueues the Ids and merges CategoryMaterials
    /// into States.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    private sealed record RecoveryReferenceSet(IReadOnlyList<long> Ids, IReadOnlyDictionary<string, string> CategoryMaterials);
    private readonly record struct StepAttempt<T>(T? Value, Exception? Failure, UnobservedEffects Unobserved, IReadOnlySet<long> Deleted, IReadOnlySet<long> Declared);
    /// <summary>
    /// None is a shared empty value: no neighbors and the NoIds set.
    /// </summary>
    private sealed record RetryEvidence(IReadOnlyList<Observation> Neighbors, IReadOnlySet<long> BookkeepingDeleted)
    { internal static readonly RetryEvidence None = new([], NoIds); }
}
