/*
 * Defines the operations the core uses to create, update, replace, move and delete native elements
 * by id. Most optional queries and writes have defaults that report unknown, nothing, failure or
 * success, so an implementation overrides only what it supports.
 */
namespace RevitAddin.Core;

/// <summary>Capability seam: runtime implementations create and edit
/// native elements.</summary>
public interface IElementCreator
{
    ReplacementResult Replace(long elementId, IElementCommand target,
        UpdateContext context, ReplacePlan plan);
    CreateResult Create(IElementCommand command);
    UpdateResult Update(long elementId, IElementCommand target,
        UpdateContext context);
    string? TryGetUniqueId(long elementId);
    UpdateOutcome MoveElements(IReadOnlyCollection<long> elementIds,
        double dxMeters, double dyMeters);
    DeleteOutcome Delete(long elementId, string sourceName);
    bool? IsPinned(long elementId) => null;
    bool? IsMonitoringLinkElement(long elementId) => null;
    string? ModelGroupOf(long elementId) => null;
    IReadOnlyList<DependentElement> ReadDependents(long elementId)
        => Array.Empty<DependentElement>();
    ElementProvenance ProvenanceOf(long elementId) => ElementProvenance.Unknown;
    int WallCreateBatchSize => 1;
    IReadOnlyList<CreateResult>? CreateWalls(IReadOnlyList<CreateWallCommand> commands)
        => null;
    /// <summary>
    /// The default ignores shouldYield and wraps the results of the non-yielding overload as
    /// Complete; a null from that overload, which is its default, passes through as null.
    /// </summary>
    WallBatchResult? CreateWalls(IReadOnlyList<CreateWallCommand> commands,
        Func<bool> shouldYield)
    {
        var results = CreateWalls(commands);
        return results is null ? null : new WallBatchResult(results, WallBatchCompletion.Complete);
    }
    /// <summary>
    /// Defaults to the context-free Create and drops the context.
    /// </summary>
    CreateResult Create(IElementCommand command, UpdateContext context)
        => Create(command);
    CreateResult? PreflightOpeningRecreate(CreateOpeningCommand command) => null;
    /// <summary>
    /// The default reports success without writing anything.
    /// </summary>
    bool RestampIdentity(long elementId, string sourceName, string elementKind,
        IdentityStampValues? acceptedIdentity = null) => true;
    PointXY? ReadPlanAnchor(long elementId, IElementCommand prior) => null;
    LiveReadResult ReadLive(long elementId, IElementCommand target,
        UpdateContext context) => LiveReadResult.NotCovered;
    bool CenterLegacyFraming(long elementId, IElementCommand target, UpdateContext context)
        => false;
    /// <summary>
    /// The default writes nothing and reports Failed.
    /// </summary>
    UpdateResult WriteInPlace(long elementId, IElementCommand target,
        UpdateContext context, UpdateInPlace plan)
        => UpdateOutcome.Failed;
}
