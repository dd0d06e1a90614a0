namespace RevitAddin.Core;

/// <summary>How a structural framing is typed when its material differs from every loaded type's.</summary>
/// <remarks><para><see cref="Use"/>: the beam wears this loaded type. <see cref="Mint"/>: a new type
/// is made from the chosen base type under the given name, and the beam is drawn on it.
/// <see cref="Refuse"/>: neither is possible; the reason says why.</para></remarks>
public abstract record FramingTypePlan
{
	/// <summary>
	/// The private constructor lets only the nested records derive, so Use, Mint and Refuse are the
	/// only plans there can be.
	/// </summary>
	private FramingTypePlan()
	{
	}

	/// <summary>Draw it on this loaded type, leaving the type's material as it is.</summary>
	/// <param name="TypeId">The loaded type's id.</param>
	public sealed record Use(long TypeId) : FramingTypePlan;

	/// <summary>Make a new type from this base type, then draw it there.</summary>
	/// <param name="BaseTypeId">The loaded type to duplicate.</param>
	/// <param name="Name">The new type's name.</param>
	public sealed record Mint(long BaseTypeId, string Name) : FramingTypePlan;

	/// <summary>Neither available. The reason is the caller's sentence.</summary>
	public sealed record Refuse(string Reason) : FramingTypePlan;
}
