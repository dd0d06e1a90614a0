/*
 * Builds a sorted point signature of a mullion's geometry, in meters, in the mullion's own
 * coordinate frame. Signature reads fine-detail geometry, Collect flattens it into raw points, and
 * the points are then mapped by the inverse of the mullion's transform, converted, rounded to
 * seven decimals, deduplicated and sorted by X, then Y, then Z.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin;

/// <summary>
/// Collects the geometry points of a mullion in its own coordinate frame, in meters.
/// </summary>
internal static class RevitRoofMullionGeometry
{
	internal static object? Signature(Mullion member)
	{
		var points = new List<XYZ>();
		using Options options = new();
		options.DetailLevel = ViewDetailLevel.Fine;
		GeometryElement? geometry = member.get_Geometry(options);
		if (geometry != null) Collect(geometry, points);

		// Inverting the element's transform maps world points back into its local frame, so a
		// moved copy of the same mullion yields the same points.
		Transform toBuilding = member.GetTransform().Inverse;
		return points
			.Select(point => toBuilding.OfPoint(point))
			.Select(point => new PointXYZ(
				Math.Round(RevitLengthUnits.ToMeters(point.X), 7),
				Math.Round(RevitLengthUnits.ToMeters(point.Y), 7),
				Math.Round(RevitLengthUnits.ToMeters(point.Z), 7)))
			.Distinct()
			.OrderBy(point => point.X)
			.ThenBy(point => point.Y)
			.ThenBy(point => point.Z)
			.ToArray();
	}

	private static void Collect(GeometryElement source, List<XYZ> points)
	{
		foreach (GeometryObject geometry in source)
		{
			// A solid with no faces fails this test and, being neither an instance nor a mesh,
			// adds nothing.
			if (geometry is Solid solid && solid.Faces.Size > 0)
			{
				points.AddRange(solid.Edges.Cast<Edge>().SelectMany(edge => edge.AsCurve().Tessellate()));
				continue;
			}
			// Instances recurse into their instance geometry; other objects, such as bare curves,
			// are skipped.
			if (geometry is GeometryInstance instance) Collect(instance.GetInstanceGeometry(), points);
			else if (geometry is Mesh mesh) points.AddRange(mesh.Vertices);
		}
	}
}
