namespace RevitAddin.Core;

/// <summary>
/// A forward-synced property change: the element, the field and its new value.
/// </summary>
public sealed record ChangedField(
    string ElementGuid,
    string Field,
    object? Value,
    long ElementId = 0)
{
    // The frame a wall-opening change was read in.
    internal WallOpeningReadbackFrame? WallOpeningFrame { get; init; }
}
