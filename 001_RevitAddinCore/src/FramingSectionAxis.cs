namespace RevitAddin.Core;

/// <summary>Which line of a framing's section its design line means.</summary>
/// <remarks><para>The design line is the section's centroid. Revit places framing on its
/// location curve; a z Justification of Center, Top or Bottom with a z Offset Value of 0 puts
/// the curve at the section's center or on its top or bottom. A z Justification of Origin
/// gives no crossing: where the section's center sits depends on how the family was
/// drawn.</para></remarks>
public static class FramingSectionAxis
{
	/// <summary>The tolerance under which a length in meters counts as zero.</summary>
	private const double ZeroToleranceMeters = 1e-9;

	/// <summary>The finding's Field name for a location line read unchanged.</summary>
	public const string FindingField = "location_line_justification";

	/// <summary>The finding's Field name when a framing could not be placed.</summary>
	public const string PlacementFindingField = "z_justification";

	/// <summary>How far the two ends of a level axis may differ in height.</summary>
	private const double LevelToleranceFeet = 1e-6;

	/// <summary>The centroid relative to the location curve for a framing's z placement, or
	/// the reason there is none.</summary>
	public static FramingCentroidOffset CentroidOffset(FramingZPlacement placement)
	{
		ArgumentNullException.ThrowIfNull(placement);
		// With shared ends, one justification and one offset decide for the whole member.
		if (!placement.IndependentEnds)
			return OffsetFor(placement.Justification, placement.ZOffsetMeters, placement);
		// Differing end justifications put the centroid at different heights at each end, so there
		// is no single crossing.
		if (placement.StartJustification != placement.EndJustification)
		{
			return FramingCentroidOffset.Refused(
				"its ends have different z Justifications"
				+ $" ({Describe(placement.StartJustification)} and {Describe(placement.EndJustification)})");
		}
		// Both end offsets must be zero. The start's justification then stands for both, and zero
		// is passed as its offset.
		if (!IsZero(placement.StartZOffsetMeters) || !IsZero(placement.EndZOffsetMeters))
			return FramingCentroidOffset.Refused("its ends have a non-zero z Offset Value");
		return OffsetFor(placement.StartJustification, 0, placement);
	}

	/// <summary>The section depth a type states, in meters: its height when read, else its
	/// section's depth; null when neither is known.</summary>
	public static double? DepthOf(LiveSymbol symbol)
	{
		ArgumentNullException.ThrowIfNull(symbol);
		// A read height wins over the I-section depth.
		return symbol.HeightMeters ?? symbol.ISection?.DepthMeters;
	}

	/// <summary>The axis at the section's centroid, raised from the location curve by the
	/// offset. Null when the offset has no crossing.</summary>
	public static ElementAxis? ToCentroid(ElementAxis curveFeet, FramingCentroidOffset offset)
	{
		// A refused offset carries no height, so there is no axis to give.
		if (offset.CentroidAboveCurveMeters is not { } above) return null;
		return Raised(curveFeet, RevitLengthUnits.ToFeet(above));
	}

	/// <summary>The location curve the section's centroid is placed on. Null when the offset
	/// has no crossing, or when a non-zero offset meets an axis that is not level.</summary>
	public static ElementAxis? ToCurve(ElementAxis centroidFeet, FramingCentroidOffset offset)
	{
		// A pure vertical shift keeps the section's centre only on a level axis. A zero offset
		// moves nothing, so any axis passes.
		if (offset.CentroidAboveCurveMeters is not { } above
			|| (above != 0 && !IsLevel(centroidFeet)))
			return null;
		return Raised(centroidFeet, -RevitLengthUnits.ToFeet(above));
	}

	/// <summary>True when the two ends sit at one level, within
	/// <see cref="LevelToleranceFeet"/>; an arc's point and an ellipse's plane must be level too.</summary>
	public static bool IsLevel(ElementAxis axisFeet)
	{
		// The ends are compared in feet within 1e-6.
		var level = Math.Abs(axisFeet.StartFeet.Z - axisFeet.EndFeet.Z) <= LevelToleranceFeet;
		if (level)
		{
			// An arc's third point must sit at the start's height. An ellipse's plane normal must
			// be vertical, so |Z| is within 1e-9 of 1. A straight axis needs no more.
			level = axisFeet.Curvature is ArcThroughPoint arc
				? Math.Abs(arc.PointOnArcFeet.Z - axisFeet.StartFeet.Z) <= LevelToleranceFeet
				: axisFeet.Curvature is HostEllipse ellipse
					? Math.Abs(Math.Abs(ellipse.PlaneNormal.Z) - 1.0) <= ZeroToleranceMeters
					: true;
		}
		return level;
	}

	/// <summary>The finding for a framing whose location curve is read as its design line
	/// unchanged, because the centroid cannot be found from it.</summary>
	public static InapplicableIntent UnsupportedFinding(string element, string reason) => new(
		element,
		FindingField,
		"the section's center on location_line",
		"the location curve as Revit holds it",
		"FennoRa reads this framing's Revit location curve as its design line unchanged, because "
		+ reason
		+ "; the design line may then be off the section's center by up to half its depth."
		+ " In Revit, set its z Justification to Center, Top or Bottom with a z Offset Value of 0",
		"low");

	/// <summary>The finding for a framing that was not placed.</summary>
	public static InapplicableIntent PlacementFailedFinding(string element, string reason) => new(
		element,
		PlacementFindingField,
		"the section's center on location_line",
		"no framing placed",
		"FennoRa did not place this framing"
		+ ", because " + reason
		+ ". In Revit, make sure its family takes a z Justification"
		+ " of Center, Top or Bottom with a z Offset Value of 0",
		"high");

	/// <summary>
	/// Every stored point moves straight up by feet, and a negative value lowers it. For example,
	/// ends at Z 10 and 12 with feet 0.5 become 10.5 and 12.5.
	/// </summary>
	public static ElementAxis Raised(ElementAxis axis, double feet)
	{
		var start = Up(axis.StartFeet, feet);
		var end = Up(axis.EndFeet, feet);
		AxisCurvature curvature = axis.Curvature switch
		{
			// The arc's stored point moves with its ends.
			ArcThroughPoint arc => new ArcThroughPoint(Up(arc.PointOnArcFeet, feet)),
			// The ellipse's center moves; its plane stays as it is.
			HostEllipse e => e with { CenterFeet = Up(e.CenterFeet, feet) },
			_ => axis.Curvature,
		};
		return new ElementAxis(start, end, curvature);
	}

	/// <summary>The centroid offset for one justification and its Offset Value.</summary>
	private static FramingCentroidOffset OffsetFor(
		FramingZJustification? justification, double offsetMeters, FramingZPlacement placement)
	{
		// A non-zero offset is refused, not added into the result.
		if (!IsZero(offsetMeters)) return FramingCentroidOffset.Refused(
			"its z Offset Value is not zero");
		// Top justification puts the curve on the section's top, so the centroid lies below it.
		// Bottom is the reverse.
		return justification switch
		{
			FramingZJustification.Center => FramingCentroidOffset.Above(0),
			FramingZJustification.Top => HalfDepth(placement, below: true),
			FramingZJustification.Bottom => HalfDepth(placement, below: false),
			// Where the section's centroid sits against the family's origin depends on the family.
			FramingZJustification.Origin => FramingCentroidOffset.Refused(
				"its z Justification is Origin, and where the section's center sits against the"
				+ " family origin depends on how the family was drawn"),
			_ => FramingCentroidOffset.Refused("its z Justification could not be read"),
		};
	}

	/// <summary>The Top or Bottom crossing: half the section's depth below or above the curve.
	/// Refused with no depth, on a sloped axis, or with a non-zero Cross-Section Rotation.</summary>
	private static FramingCentroidOffset HalfDepth(FramingZPlacement placement, bool below)
	{
		// A missing, zero or negative depth leaves half-depth undefined.
		if (placement.DepthMeters is not { } depth || depth <= 0)
			return FramingCentroidOffset.Refused(
				"its type states no section depth, so its center cannot be found from its top or bottom");
		// On a slope the top's normal tilts, so a vertical half-depth would miss the centre.
		if (!placement.AxisIsLevel)
			return FramingCentroidOffset.Refused(
				"it is sloped, so its center is not straight above or below its top or bottom");
		if (!IsZero(placement.CrossSectionRotationRadians))
			return FramingCentroidOffset.Refused(
				"its Cross-Section Rotation is not zero, so its center is not straight above or below its top or bottom");
		// For a depth of 0.6 m, Top gives -0.3 and Bottom gives +0.3 m above the curve.
		return FramingCentroidOffset.Above(below ? -depth / 2 : depth / 2);
	}

	/// <summary>
	/// The tolerance is 1e-9 m, and it is also applied to radians by HalfDepth.
	/// </summary>
	private static bool IsZero(double meters) => Math.Abs(meters) <= ZeroToleranceMeters;

	/// <summary>
	/// A null justification reads as "unreadable" in the refusal.
	/// </summary>
	private static string Describe(FramingZJustification? justification)
		=> justification?.ToString() ?? "unreadable";

	/// <summary>
	/// Only Z changes. X and Y are kept through the with-copy.
	/// </summary>
	private static PointXYZ Up(PointXYZ point, double feet) => point with { Z = point.Z + feet };
}
