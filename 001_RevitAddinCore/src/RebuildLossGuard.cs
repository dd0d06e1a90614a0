namespace RevitAddin.Core;

/// <summary>One hosted dependent collected for an element about to be rebuilt.</summary>
public sealed record DependentElement(
    long Id,
    DependentKind Kind,
    string Category,
    string RevitClass = "");

/// <summary>
/// The dependents that would be lost, and every dependent id whose removal is allowed.
/// </summary>
public sealed record LossGuardDecision(
    IReadOnlyList<DependentElement> Losses,
    IReadOnlySet<long> AllowedRemovals);

/// <summary>
/// Classifies every collected dependent of an element that is about to be
/// rebuilt. Tags and dimensions are always lost; a model element is lost
/// unless it is bound by the DSL.
/// </summary>
public static class RebuildLossGuard
{
    public static IReadOnlyList<DependentKind> Refuses { get; } =
        [DependentKind.Tag, DependentKind.Dimension, DependentKind.ModelElement];

    public static LossGuardDecision Decide(
        IReadOnlyList<DependentElement> dependents,
        Func<long, bool> isDslBound)
    {
        ArgumentNullException.ThrowIfNull(dependents);
        ArgumentNullException.ThrowIfNull(isDslBound);
        // The binding callback is only invoked for model elements.
        var losses = dependents.Where(dependent => IsLoss(dependent, isDslBound)).ToList();
        // Every collected id is allowed, lost ones included, and duplicate ids collapse to one
        // entry.
        return new LossGuardDecision(
            Losses: losses,
            AllowedRemovals: dependents.Select(dependent => dependent.Id).ToHashSet());
    }

    /// <summary>
    /// Kinds other than tag, dimension and model element are never reported as losses.
    /// </summary>
    private static bool IsLoss(DependentElement dependent, Func<long, bool> isDslBound) => dependent.Kind switch
    {
        DependentKind.Tag => true,
        DependentKind.Dimension => true,
        DependentKind.ModelElement => !isDslBound(dependent.Id),
        _ => false,
    };
}
