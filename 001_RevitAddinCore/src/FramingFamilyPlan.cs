namespace RevitAddin.Core;

/// <summary>An immutable value that names what to do about one wanted section: reuse the family exactly named, start a type from a family FennoRa created, create the chartered family, or Revit's default.</summary>
public abstract record FramingFamilyPlan
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so these four plans are the
    /// whole set a switch over a plan has to handle.
    /// </summary>
    private FramingFamilyPlan()
    {
    }

    /// <summary>Reuse the family the document holds exactly; <paramref name="Type"/> is a FennoRa type of the wanted class in one of the chartered family's names.</summary>
    /// <param name="Type">The matching family-and-type of the wanted class.</param>
    public sealed record PlaceExact(FramingFamilyFacts Type) : FramingFamilyPlan;

    /// <summary>No exact family; <paramref name="Type"/> is the preferred type of the right class, so the new size is started from it.</summary>
    /// <param name="Type">The type to start the new size from.</param>
    public sealed record MintFrom(FramingFamilyFacts Type) : FramingFamilyPlan;

    /// <summary>Nothing in the document fits; <paramref name="Family"/> names what to bring in through the template, then start the size from it.</summary>
    /// <param name="Family">The chartered definition to bring in through the template.</param>
    public sealed record Create(RectangularFramingFamily Family) : FramingFamilyPlan;

    /// <summary>Nothing fits and no template is loaded; Revit's built-in type is used.</summary>
    public sealed record DefaultFamily : FramingFamilyPlan;
}

/// <summary>The family rule: decides the one plan that obtains a wanted section of a material.</summary>
public static class FramingFamilyPlanning
{
    /// <summary>Decide the plan that obtains a section of <paramref name="material"/> sized <paramref name="widthMeters"/> by <paramref name="depthMeters"/>.</summary>
    /// <param name="material">The wanted material; without a class there is no plan.</param>
    /// <param name="widthMeters">The section's width in meters.</param>
    /// <param name="depthMeters">The section's depth in meters.</param>
    /// <param name="loaded">Every type the document holds, with its material class.</param>
    /// <param name="templateInstalled">Whether the family template can be loaded.</param>
    /// <param name="member">The kind of structural member.</param>
    /// <param name="inches">How the document measures.</param>
    /// <param name="classFamilyFits">Whether a type of the material's class may be used to start the size.</param>
    /// <param name="requiresNativeRectangle">Whether the chartered rectangular family is required.</param>
    /// <returns><c>null</c> exactly when the material has no class; the one plan otherwise: an exact FennoRa type, else the preferred type of the class, else the chartered family when a template is installed, else <see cref="FramingFamilyPlan.DefaultFamily"/>.</returns>
    public static FramingFamilyPlan? Decide(
        FramingMaterial material,
        double widthMeters,
        double depthMeters,
        IReadOnlyList<FramingFamilyFacts> loaded,
        bool templateInstalled,
        StructuralMember member = StructuralMember.Framing,
        bool inches = false,
        bool classFamilyFits = true,
        bool requiresNativeRectangle = false)
    {
        // A null list throws, but a null material is not an error: it falls through to the null
        // answer below.
        ArgumentNullException.ThrowIfNull(loaded);
        // Both a null material and a material without a class end here with no plan.
        var materialClass = material?.Class;
        if (materialClass is null)
        {
            return null;
        }

        // The chartered definition for this size, and a FennoRa type of its class already in one of its families.
        var own = RectangularFramingFamily.For(material, widthMeters, depthMeters, member, inches, requiresNativeRectangle);
        // Without a chartered definition there is neither an exact match to look for nor a family
        // to create, so only starting from the class or the default remains.
        if (own is not null)
        {
            // All three must hold: made by FennoRa, of the chartered class, and in one of its
            // family names. When several match, the first in list order wins.
            var exact = loaded.FirstOrDefault(type => type.CreatedByFennoRa
                && type.Material == own.Class && own.FamilyNames.Contains(type.FamilyName));
            if (exact is not null)
            {
                return new FramingFamilyPlan.PlaceExact(exact);
            }
        }

        // When this is false, even a preferred type of the class is passed over, and the plan goes
        // straight to creating or the default.
        if (classFamilyFits)
        {
            // The material is known to be non-null here, because its class was non-null above.
            var created = FramingFamilyChoice.Preferred(material!, loaded);
            if (created is not null)
            {
                return new FramingFamilyPlan.MintFrom(created);
            }
        }

        // The chartered family alone is not enough; without the template the default is used even
        // though a definition exists.
        return own is not null && templateInstalled
            ? new FramingFamilyPlan.Create(own)
            : new FramingFamilyPlan.DefaultFamily();
    }
}
