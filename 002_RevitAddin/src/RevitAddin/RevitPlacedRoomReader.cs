using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Reads the placed room on the live document. <see cref="SpatialElement.Area"/>
/// is in square feet. The reading is in square meters.
/// </summary>
internal sealed class RevitPlacedRoomReader : IPlacedRoomReader
{
    // 0.09290304 m² per square foot.
    private const double SquareFeetToSquareMeters = 0.09290304;

    private readonly Document _doc;

    public RevitPlacedRoomReader(Document doc) =>
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));

    /// <summary>
    /// The area of the room at this id in square meters. It is null when the
    /// element is missing or is not a room.
    /// </summary>
    public double? TryGetAreaSqMeters(long roomElementId)
    {
        Element? element = _doc.GetElement(new ElementId(roomElementId));
        // A missing id and a non-room element both read as null.
        if (element is not Room room)
        {
            return null;
        }

        // For example, 100 ft² × 0.09290304 gives 9.290304 m². A room Revit reports with zero area
        // reads 0, not null.
        return room.Area * SquareFeetToSquareMeters;
    }
}
