namespace RevitAddin.Core
{
	/// <summary>
	/// Value-equal record: two symbols are equal only when every positional and init member
	/// matches, Placed included. A null width or height counts as matching any recorded value in
	/// PlacedTypeRecord.
	/// </summary>
	public sealed record LiveSymbol(
		string  Name,
		string  FamilyName,
		double? WidthMeters,
		double? HeightMeters,
		ISectionDimensions? ISection,
		bool    MintedByFennoRa,
		bool    SizeWritable,
		StructuralMaterialClass? FamilyClass = null)
		: IFamilyIdentity
	{
		/// <summary>
		/// Empty by default. StillDescribes never matches an empty uid, so an unset value always
		/// reads as stale.
		/// </summary>
		public string TypeUid { get; init; } = string.Empty;
        /// <summary>
        /// Not a positional parameter, so it is set only through an initializer.
        /// </summary>
        public PlacedTypeRecord Placed { get; init; }

		/// <summary>Observed third planar size, already normalized to metres like the width and
		/// height. <c>null</c> where the class unit-types no depth read — Structural Columns and
		/// Foundations, a Format-A material element, or a wall, which has no depth to accrue at all.
		/// That is the difference between "no depth" and "depth unreported": <c>DepthWritable</c>
		/// tells a vector-run element those apart.</summary>
		public double? DepthMeters { get; init; }

		/// <summary>Whether the width size parameter may be restored for this element (AC-09).
		/// Distinct from <see cref="WidthMeters"/>: a non-null width need not be writable, and a
		/// writable width is not the whole story for a class whose depth moves with it (allow-list
		/// #25). <see cref="SizeWritable"/> remains the width-or-height union the placed-type
		/// snapshot keys on — re-aiming a type that wrote a width would leave its height silently
		/// behind, so that field must not be narrowed.</summary>
		public bool WidthWritable { get; init; }

		/// <summary>Depth twin of <see cref="WidthWritable"/>. A false here on a class that
		/// unit-types both is a scope_deferred rather than a requirement to silently skip.</summary>
		public bool DepthWritable { get; init; }

		// --- Shape, as read. Deliberately NOT the predicate that engages the width arm: that gate
		// (spec §3, dsl_int.Int, ClassifyBeamShape) keys off the dsl BEAM CLASS, because a flat-bar
		// Structural Column is class brace and a round Floor is class slab, and both of those
		// classes declare a single depth. Shape is a property of the type symbol and no class
		// names it. These apply where a caller reads the shape directly.

		/// <summary>False for every shape other than rectangular extrusion.</summary>
		public bool IsRectangularSection { get; init; }

		/// <summary>True for a pipe, duct, or circular structural member (allow-list #26, #30, #36).</summary>
		public bool IsCircularSection { get; init; }
	}
}
