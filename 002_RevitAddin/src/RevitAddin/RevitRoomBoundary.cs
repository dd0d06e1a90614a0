/*
 * Reads a room's first boundary loop as vertices in meters and passes them to
 * ReverseAddBoundary.FromVertices, which builds the returned list.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>Revit reader for the first room boundary loop.</summary>
internal static class RevitRoomBoundary
{
	/// <summary>Sample only the first boundary loop.</summary>
	internal static System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyDictionary<string, object?>>? Read(Room room)
	{
		using SpatialElementBoundaryOptions options = new();
		System.Collections.Generic.IList<System.Collections.Generic.IList<global::Autodesk.Revit.DB.BoundarySegment>>? loops =
			room.GetBoundarySegments(options);
		// The result is null, not empty, when Revit returns no loops.
		if (loops is null || loops.Count == 0) return null;

		System.Collections.Generic.List<PointXYZ> points = [];
		foreach (global::Autodesk.Revit.DB.BoundarySegment segment in loops[0])
		{
			// Only each segment's start point is taken: in a closed loop one segment's end is the
			// next one's start, so each vertex appears once. Z is kept as read.
			global::Autodesk.Revit.DB.XYZ point = segment.GetCurve().GetEndPoint(0);
			points.Add(new PointXYZ(
				RevitLengthUnits.ToMeters(point.X),
				RevitLengthUnits.ToMeters(point.Y),
				RevitLengthUnits.ToMeters(point.Z)));
		}

		return ReverseAddBoundary.FromVertices(points);
	}
}
