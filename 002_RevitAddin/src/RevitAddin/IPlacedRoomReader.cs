namespace RevitAddin;

/// <summary>Reads a placed room as Revit computed it: its area.</summary>
internal interface IPlacedRoomReader
{
    /// <summary>The area in square metres, or null when the room cannot be read.</summary>
    double? TryGetAreaSqMeters(long roomElementId);
}
