using System.Collections.Immutable;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Verified Revit preservation around a registered native state writer.
/// </summary>
internal sealed partial class RevitNativePreservation
{
    /// <summary>
    /// A scope of element ids with delegates to verify and to freeze protected state, plus the
    /// state captured before the writer ran. As a positional record, equality compares each member
    /// with its default comparer, so two observations are equal only when they hold the same set,
    /// list and delegate instances; sets or lists with equal contents but different instances do
    /// not match. Freeze and Original share the type IReadOnlyList&lt;ProtectedState&gt;, so a
    /// fresh freeze has the same shape as the stored original. Verify and Freeze are stored and not
    /// invoked here, so any exception they throw surfaces only when a caller runs them. Bookkeeping
    /// and Regenerating default to null rather than to empty sets, so readers must handle null as
    /// well as empty for observations built without them. With-expressions copy these references
    /// rather than the collections, so a copy shares any mutable set or list passed in.
    /// </summary>
    internal sealed record Observation(
        IReadOnlySet<long> Scope,
        Func<bool> Verify,
        Func<IReadOnlyList<ProtectedState>> Freeze,
        IReadOnlyList<ProtectedState> Original,
        IReadOnlySet<long>? Bookkeeping = null,
        IReadOnlySet<long>? Regenerating = null);

    /// <summary>Edits accumulated since the previous savepoint.</summary>
    private sealed class StepEffects
    {
        /// <summary>Elements added since the previous savepoint.</summary>
        internal HashSet<long> Added { get; } = new();
        /// <summary>Elements whose captured state changed.</summary>
        internal HashSet<long> Modified { get; } = new();
        /// <summary>Elements deleted.</summary>
        internal HashSet<long> Deleted { get; } = new();
    }

    /// <summary>
    /// One native-state boundary with its protected state snapshot and the
    /// effects recorded up to it.
    /// </summary>
    private sealed record Savepoint(
        ImmutableDictionary<long, ProtectedState> Latest,
        ImmutableHashSet<long> Scope,
        ImmutableHashSet<long> Added,
        ImmutableHashSet<long> Modified,
        ImmutableHashSet<long> Deleted,
        ImmutableDictionary<long, string> Created,
        string? QualificationFailure,
        ImmutableDictionary<string, bool> DestructiveFreshness,
        ImmutableDictionary<string, string> DestructiveSettled,
        // Type before and after activation, per element.
        ImmutableDictionary<long, (string BeforeType, string AfterType)> Activated,
        // Layer writes per element: the function, the type before authoring
        // and the reader of the value from a type.
        ImmutableDictionary<long, (string Function, string BeforeType,
            Func<ElementType,string> FromType)> LayerWrites,
        string[] Views);

    /// <summary>One regenerated room/area-scheme root under preservation.</summary>
    private sealed class ObservedTree
    {
        /// <summary>Top-level element id this exception brackets.</summary>
        internal long RootId { get; set; }

        /// <summary>Render-change sequence number owning this tree.</summary>
        internal long Sequence { get; set; }

        /// <summary>Whether extent still rounds to its last committed value.</summary>
        internal bool WithinRoundOff { get; set; }

        /// <summary>True for a bystander recorded only because it regenerated.</summary>
        internal bool RegeneratedNeighbor { get; init; }

        /// <summary>
        /// True when the regenerating verb is no-write.
        /// </summary>
        internal bool SpansNoWrite { get; init; }

        /// <summary>
        /// The root's type and metadata release when the authoring writer ran,
        /// or absent when the getter itself threw.
        /// </summary>
        internal (long Id, MetadataRelease Release)? RootRelease { get; init; }

        /// <summary>
        /// The host element id and equivalent a curtain-grid datum regenerated
        /// from, or absent when the tree is not host datum evidence.
        /// </summary>
        internal (long Host, string Equivalent)? CurtainGridDatumHost { get; init; }

        /// <summary>
        /// Wall profile elements of the datum host, or absent when none were
        /// recorded.
        /// </summary>
        internal IReadOnlySet<long>? WallProfileElements { get; init; }

        /// <summary>Element ids visited, to break containment cycles.</summary>
        internal HashSet<long> Visited { get; } = new();

        /// <summary>Captured raw tree; an absent getter result is a real value.</summary>
        internal List<(
            long Id,
            string Uid,
            ElementField[] Fields,
            string State,
            RailPathObservation RailPath)> Elements { get; } =
            new();

        /// <summary>Names of the stair's own rails — the only type-parameter carriers.</summary>
        internal string[] RailUids { get; set; } = Array.Empty<string>();

        /// <summary>Element and family type names by captured element id.</summary>
        internal Dictionary<long, (string Uid, string State)> Types { get; } =
            new();

        /// <summary>Dimension ids that regenerating member geometry rewrites.</summary>
        internal HashSet<long> Bookkeeping { get; } = new();

        /// <summary>
        /// Ids of members that moved while regenerating the tree.
        /// </summary>
        internal HashSet<long> Moving { get; init; } = new();

        /// <summary>
        /// View ids mapped to their declared element scope.
        /// </summary>
        internal Dictionary<long, IReadOnlySet<long>> ViewScopes { get; } = new();

        /// <summary>Rows (by index in Elements) a regenerated rail path may re-type, with the fields allowed to move.</summary>
        internal Dictionary<int, ElementField[]> PathTypedObservations { get; } = new();

        /// <summary>Rail and path states that hold whatever anchor the rail is moved to, by UniqueId.</summary>
        internal Dictionary<string, ObservationState> AnchorIrrelevantPathRailStates { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Electrical standards element ids and panel schedule template readings
    /// captured around a writer.
    /// </summary>
    internal sealed record ElectricalStandards(
        IReadOnlySet<long> Classifications,
        IReadOnlySet<long> DemandFactors,
        // Panel schedule template readings by element id.
        IReadOnlyDictionary<long, PanelScheduleTemplateReading> Templates);
}
