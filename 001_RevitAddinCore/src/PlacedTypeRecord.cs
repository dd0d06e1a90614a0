namespace RevitAddin.Core
{
	/// <summary>
	/// MaterialUid plays no part in StillDescribes; only the uid and the two sizes are compared.
	/// </summary>
	public sealed record PlacedTypeRecord(string TypeUid, double? WidthMeters, double? HeightMeters)
	{
		/// <summary>Material identity at last-placed time (spec D11).</summary>
		public string MaterialUid { get; init; } = string.Empty;

		/// <summary>Whether this record describes the same type that <paramref name="live"/> now
		/// resolves, at the sizes last pushed into it (AC-05,08). A live size that carries no value
		/// (a type with no height, such as a catalog round pipe) still matches rather than flagging
		/// itself stale (spec §6.2).</summary>
		public bool StillDescribes(LiveSymbol live)
			=> StillDescribes(live.TypeUid, live.WidthMeters, live.HeightMeters);

		/// <summary>
		/// An empty recorded uid never matches, not even an empty live uid. Sizes compare through
		/// RevitLengthUnits.SameLengthMeters, not exact double equality.
		/// </summary>
		public bool StillDescribes(string typeUid, double? widthMeters, double? heightMeters)
			=> TypeUid.Length > 0
			&& TypeUid == typeUid
			&& Same(WidthMeters, widthMeters)
			&& Same(HeightMeters, heightMeters);

		/// <summary>One meter for both sides of the equality.
		///
		/// A live side without a value always matches. A live value against a recorded side
		/// without a value never matches.</summary>
		private static bool Same(double? recorded, double? live)
			=> !live.HasValue
			|| (recorded.HasValue
			&& RevitLengthUnits.SameLengthMeters(recorded.Value, live.Value));
	}
}
