namespace RevitAddin.Core;

/// <summary>A loaded structural framing type's family and type names and its material class.
/// <see cref="CreatedByFennoRa"/> marks a type this program made itself:
/// <see cref="FramingFamilyChoice.Preferred"/> never answers with such a type.</summary>
public sealed record FramingFamilyFacts(
	string FamilyName,
	string TypeName,
	StructuralMaterialClass? Material,
	bool CreatedByFennoRa = false);

/// <summary>Which loaded structural framing type a beam or column is drawn from, when the
/// design asks for a material -- and the finding the designer gets when that choice cannot be
/// taken.</summary>
/// <remarks><para>Among the loaded types, only those whose material class equals the design's and
/// that this program did not make itself qualify; the ordinally smallest FamilyName, then
/// TypeName, decides.</para></remarks>
public static class FramingFamilyChoice
{
	/// <summary>The JSON field a framing's material rides on.</summary>
	public const string MaterialField = "structural_material";

	/// <summary>The loaded family type this design asks a beam or column to be drawn from, or
	/// null when the design states no material or no loaded type offers the wanted class.</summary>
	/// <param name="material">The design's material, or null when the design states none.</param>
	/// <param name="loaded">Every loaded structural framing family type.</param>
	public static FramingFamilyFacts? Preferred(FramingMaterial? material, IEnumerable<FramingFamilyFacts> loaded)
	{
		// Null loaded throws even when the design states no material, because this check runs
		// before the material one.
		ArgumentNullException.ThrowIfNull(loaded);
		// There is no preference when either the material or its Class is null.
		if (material?.Class is not { } wanted)
			return null;
		// Ordinal family-then-type order makes the pick independent of load order and culture.
		// Types this program made are skipped. It returns null when nothing qualifies.
		return loaded
			.Where(type => type.Material == wanted && !type.CreatedByFennoRa)
			.OrderBy(type => type.FamilyName, StringComparer.Ordinal)
			.ThenBy(type => type.TypeName, StringComparer.Ordinal)
			.FirstOrDefault();
	}

	/// <summary>The finding for a design that asks for a material when the placed type is of
	/// another, or null when the design states no material or the placed type already has it.</summary>
	/// <param name="sourceName">The design's own source name.</param>
	/// <param name="material">The design's asked material.</param>
	/// <param name="placed">The type the member wears.</param>
	/// <param name="member">Which member carries the family: Framing (the default) or Column.</param>
	public static InapplicableIntent? MissingFamilyIntent(
		string? sourceName, FramingMaterial? material, FramingFamilyFacts placed, StructuralMember member = StructuralMember.Framing)
	{
		ArgumentNullException.ThrowIfNull(placed);
		// There is no finding when nothing was asked or the placed type already has the wanted
		// class.
		if (material?.Class is not { } wanted || placed.Material == wanted)
			return null;
		// The class's enum name, lowercased to sit inside the sentence.
		var className = wanted.ToString().ToLowerInvariant();
		string family, typeWord, rectangular;
		// Every member other than Column gets the framing wording.
		if (member == StructuralMember.Column)
		{
			(family, typeWord, rectangular) = ("structural column", "column", "Revit's Timber-Column");
		}
		else
		{
			(family, typeWord, rectangular) =
				("structural framing", "beam", "Revit's Dimension Lumber");
		}
		// Severity is low because the member was still placed, only from another family.
		return new InapplicableIntent(
			sourceName, MaterialField,
			$"a {className} {family} family",
			$"'{placed.FamilyName} : {placed.TypeName}' drawn in {material.Name}",
			$"no {className} {family} family is loaded in this project, so the {typeWord} was placed from "
			+ $"'{placed.FamilyName}' at the design's size and drawn in {material.Name}; its section shape is that family's. "
			+ $"Load a {className} {family} family (for a rectangular timber member, {rectangular}); {typeWord}s FennoRa places after that start from it.",
			"low");
	}

	/// <summary>The finding for a beam whose type holds its Structural Material, so drawing the
	/// beam in the design's material would change every beam of that type; the beam keeps the
	/// type's material.</summary>
	public static InapplicableIntent? MaterialOnTypeIntent(
		string? sourceName, FramingMaterial material, FramingFamilyFacts placed)
	{
		// Unlike MissingFamilyIntent, this always yields a finding. Whether the type holds the
		// material is the caller's test.
		ArgumentNullException.ThrowIfNull(material);
		ArgumentNullException.ThrowIfNull(placed);
		return new InapplicableIntent(
			sourceName, MaterialField,
			"drawn in " + material.Name, $"'{placed.FamilyName} : {placed.TypeName}' in its type's material",
			$"'{placed.FamilyName}' holds Structural Material on the type, so drawing this beam in {material.Name} "
			+ $"would change every beam of that type; it keeps the type's material. Set the type's Structural Material to "
			+ $"{material.Name}, or give this beam a type of its own.",
			"low");
	}

	/// <summary>The finding for framing whose Structural Material was set in Revit to something
	/// other than the design says; the material set in Revit is kept.</summary>
	/// <param name="sourceName">The design's own source name.</param>
	/// <param name="material">The design's asked material.</param>
	/// <param name="kept">The name of the material Revit holds.</param>
	public static InapplicableIntent KeptMaterialIntent(
		string? sourceName, FramingMaterial material, string kept)
	{
		// Kept is used only in the text, and only material is checked for null.
		ArgumentNullException.ThrowIfNull(material);
		return new InapplicableIntent(
			sourceName, MaterialField,
			"drawn in " + material.Name, "drawn in " + kept,
			$"its Structural Material was set to {kept} in Revit, not by FennoRa, so it is kept; the design says " +
			$"{material.Name}. Set its Structural Material to {material.Name} in Revit, or state {kept} in the design.",
			"low");
	}
}
