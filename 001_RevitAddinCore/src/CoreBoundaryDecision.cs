namespace RevitAddin.Core;

/// <summary>
/// The core-boundary answer for one wall when the wall itself is being recreated,
/// kept as a value type so it can be tested without Revit.
/// </summary>
public readonly record struct CoreBoundaryDecision(
    CoreBoundaryOutcome Outcome,
    CoreBoundaryPlan? Plan,
    string Detail,
    bool DroppedStatedBoundary = false,
    // Set only when a proposal can name a change which fixes this wall.
    string? Cure = null);
