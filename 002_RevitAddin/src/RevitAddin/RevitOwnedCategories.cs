using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Every built-in category the add-in owns, derived from the reconcile
/// rebound kinds. It is split into the categories a filter may bind to and
/// the sentinel ones it must not.
/// </summary>
internal static partial class RevitOwnedCategories
{
    /// <summary>
    /// Matches elements in any category of the covered rebound kinds, or any
    /// <see cref="Opening"/>.
    /// </summary>
    internal static ElementFilter ReconcileFilter() =>
        new LogicalOrFilter(
            new ElementMulticategoryFilter(
                ReconcileCoverage.ReboundKinds.SelectMany(ForReboundKind).Distinct().ToArray()),
            new ElementClassFilter(typeof(Opening)));

    /// <summary>
    /// All reads every rebound kind, while ReconcileFilter reads only
    /// ReconcileCoverage.ReboundKinds. All can therefore list categories the filter never matches.
    /// Distinct drops categories shared by more than one kind.
    /// </summary>
    internal static IReadOnlyList<BuiltInCategory> All { get; } =
    [.. Enum.GetValues<ReconcileReboundKind>()
        .SelectMany(ForReboundKind)
        .Distinct()];

    /// <summary>
    /// Sentinel categories a filter must never bind to.
    /// </summary>
    internal static IReadOnlyList<BuiltInCategory> Unbindable { get; } =
        [(BuiltInCategory)(-2000066L)];

    /// <summary>
    /// What the bind filter actually watches: every owned category except
    /// the unbindable ones.
    /// </summary>
    internal static IReadOnlyList<BuiltInCategory> Bindable { get; } =
        [.. All.Except(Unbindable)];
}
