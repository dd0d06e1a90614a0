
/*
 * Holds private records nested in ElementUpdatePlan that describe the type a curtain wall,
 * structural member or railing is asked to have.
 */
namespace RevitAddin.Core;

// Telling one element to become a different element, without making a new one.
public static partial class ElementUpdatePlan
{
	/// <summary>
	/// Groups the per-field decisions with the inapplicable intents that are kept as level
	/// divergences.
	/// </summary>
	private sealed record KindDecision(
		IReadOnlyList<FieldDecision> Fields,
		IReadOnlyList<InapplicableIntent> LevelDivergences);

	// Value-present against value-absent.
	private readonly record struct Written<T>(T Value);

	private sealed record CurtainTypeRequest(
		string TypeName,
		string Function,
		CurtainGridRequest U,
		CurtainGridRequest V,
		bool Measured,
		bool EmptyPanels,
		CurtainFramingRequest Framing,
		CurtainGridTypeRequest Grid)
	{
		/// <summary>
		/// Fills the U grid from the command's U-prefixed fields and the V grid from its V-prefixed
		/// fields. Measured is true when the geometry uses an explicit grid, and the type name,
		/// framing and grid type each come from their own resolver.
		/// </summary>
		public static CurtainTypeRequest Of(CreateCurtainWallCommand command)
			=> new(CurtainWallTypeResolution.DslTypeName(command), command.Function,
				new CurtainGridRequest(command.ULayout, command.UValue, command.UJustification, command.UAngleRadians),
				new CurtainGridRequest(command.VLayout, command.VValue, command.VJustification, command.VAngleRadians),
				CurtainWallGeometry.UsesExplicitGrid(command), command.EmptyPanels, CurtainFramingRequest.Of(command),
				CurtainGridTypeRequest.Of(command));
	}

	private sealed record CurtainGridRequest(
		string Layout,
		double Value,
		string Justification,
		double AngleRadians = 0);

	/// <summary>
	/// Every flag defaults to false and Class defaults to null, so callers set only the traits a
	/// request needs.
	/// </summary>
	private sealed record StructuralTypeRequest(
		RevitName Family,
		RevitName TypeName,
		double WidthMeters,
		double HeightMeters,
		ISectionDimensions ISection,
		StructuralMaterialClass? Class = null,
		bool RequiresRectangularSection = false,
		bool RequiresSectionProof = false,
		bool IsCircularSection = false,
		bool MemberTerms = false,
		bool EvidenceStamps = false,
		bool MoveWithHost = false);

	private readonly partial record struct RailingTypeRequest(
		RevitName? Declared,
		string Kind,
		double HeightMeters,
		double? GripDiameterMeters,
		double? BalusterSpacingMeters);
}
