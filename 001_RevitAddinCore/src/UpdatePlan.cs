namespace RevitAddin.Core;

/// <summary>
/// The update work of a pass: the applied elements whose design differs, in update order, and the
/// elements whose data is equal but whose level reference moved, whose applied baselines are only
/// refreshed.
/// </summary>
public sealed record UpdatePlan(
    IReadOnlyList<(string Name, IElementCommand Command)> Updates,
    IReadOnlyList<(string Name, IElementCommand Command)> Refreshes);
