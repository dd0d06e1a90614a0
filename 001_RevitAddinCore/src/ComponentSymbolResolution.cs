namespace RevitAddin.Core;

/// <summary>
/// A component's authored Family:Type resolved against the project's loaded symbols. The
/// Symbol is null when nothing matched, when the type name belongs to more than one loaded
/// family (AmbiguousFamilies), or when a named family has more than one type and the design
/// named none (AmbiguousTypes).
/// </summary>
public sealed record ComponentSymbolChoice<T>(
    T? Symbol,
    IReadOnlyList<string> AmbiguousFamilies,
    IReadOnlyList<string> AmbiguousTypes) where T : class, IFamilyIdentity;

/// <summary>
/// Type resolution over the project's loaded symbols. A Family and a Type together resolve
/// exactly; a named Family with no authored type name takes that Family's only type; a Type
/// name alone resolves loosely unless more than one loaded Family owns it.
/// </summary>
public static class ComponentSymbolResolution
{
    // Appended to each finding: the element is still carried by the DSL and IFC.
    private const string Carried = " The DSL and IFC still carry the element, so nothing is lost.";

    /// <summary>
    /// Resolves a component's Family and Type against the <paramref name="available"/> symbols.
    /// </summary>
    public static ComponentSymbolChoice<T> Resolve<T>(RevitName family, RevitName typeName,
        IReadOnlyList<T> available, bool typeNameAuthored = true)
        where T : class, IFamilyIdentity
    {
        ArgumentNullException.ThrowIfNull(available);
        // A named family resolves on family and type together.
        if (!family.IsEmpty)
        {
            var exact = FamilyIdentitySelection.MatchExact(family.Value, typeName.Value, available);
            // Falls back to the family's only type just when nothing matched exactly and no type
            // name was authored. An authored type that misses yields a null symbol with no
            // ambiguity lists.
            return exact is null && !typeNameAuthored ? OnlyTypeOf(family, available)
                : new(exact, [], []);
        }
        // With a type name alone, these are the distinct families owning it, ordinal-sorted so the
        // finding text is stable.
        var families = available.Where(symbol => symbol.Name == typeName.Value)
            .Select(symbol => symbol.FamilyName)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
        // Two or more owning families are never chosen between; with one or none, the loose match
        // decides.
        return families.Count > 1
            ? new(null, families, [])
            : new(FamilyIdentitySelection.MatchLoose(typeName.Value, available), [], []);
    }

    private static ComponentSymbolChoice<T> OnlyTypeOf<T>(RevitName family, IReadOnlyList<T> available)
        where T : class, IFamilyIdentity
    {
        var types = available.Where(symbol => symbol.FamilyName == family.Value).ToList();
        // A family with no type gives a null symbol and no ambiguity, and exactly one type is
        // taken. With more, their distinct sorted names are returned.
        return types.Count <= 1 ? new(types.FirstOrDefault(), [], [])
            : new(null, [], types.Select(symbol => symbol.Name)
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// True when a published component still holds its authored symbol: it resolves, or no
    /// type name was authored and it is the only loaded type of the named family.
    /// </summary>
    public static bool Holds(IFamilyIdentity live, RevitName family, RevitName typeName,
        bool typeNameAuthored = true, int liveFamilyTypeCount = 0)
    {
        ArgumentNullException.ThrowIfNull(live);
        // The live symbol is checked as the only candidate. The fallback also needs the caller's
        // count of the family's loaded types to be exactly 1; the default of 0 never meets it.
        return Resolve<IFamilyIdentity>(family, typeName, [live]).Symbol is not null
            || (!typeNameAuthored && !family.IsEmpty && live.FamilyName == family.Value
                && liveFamilyTypeCount == 1);
    }

    /// <summary>
    /// The stricter twin of <see cref="Holds"/>: the element must also need no footprint writes,
    /// or be a project type that cannot be written.
    /// </summary>
    public static bool HoldsSized(LiveSymbol live, RevitName family, RevitName typeName, bool typeNameAuthored,
        double widthMeters, double depthMeters, int liveFamilyTypeCount = 0, TypeAuthority authority = TypeAuthority.Stated)
    {
        ArgumentNullException.ThrowIfNull(live);
        // Identity is compared under the name SymbolTypeMint.AuthoredTypeName gives for the live
        // symbol, not under its raw name.
        FamilySymbolInfo info = new(
            SymbolTypeMint.AuthoredTypeName(live.Name, live.MintedByFennoRa),
            live.FamilyName);
        var identity = HostTypeResolution.IdentityHolds(authority, live, family, typeName);
        // A null from IdentityHolds defers to Holds. A false from either returns at once, before
        // any size check.
        if (!(identity ?? Holds(info, family, typeName, typeNameAuthored, liveFamilyTypeCount))) return false;
        var writes = ComponentPlanSize.Writes(widthMeters, depthMeters, live);
        // Reads as: no writes, or (not minted and not writable). A minted symbol that needs writes
        // never holds.
        return writes.Count == 0 || !live.MintedByFennoRa && !ComponentPlanSize.CanWrite(live, writes);
    }

    /// <summary>The finding when the type name alone is shared by
    /// loaded families — never guessed.</summary>
    public static InapplicableIntent AmbiguousTypeIntent(
        string sourceName, RevitName typeName, IReadOnlyList<string> families) =>
        new(sourceName, "family_type", typeName.Value, "(no family placed)",
            $"the type name '{typeName.Value}' belongs to more than one loaded family ({string.Join(", ", families)}), "
            + $"and Lanlafen AI never guesses which one; author family_type.family with the intended family.{Carried}",
            "high", null);

    /// <summary>The finding when the family loads more than one type
    /// and the design names none — never guessed between its types.</summary>
    public static InapplicableIntent AmbiguousFamilyTypesIntent(
        string sourceName, RevitName family, IReadOnlyList<string> types) =>
        new(sourceName, "family_type", family.Value, "(no family placed)",
            $"the family '{family.Value}' has more than one type ({string.Join(", ", types)}), and the design names none; "
            + $"Lanlafen AI never guesses which one, so author family_type.type_name with the intended type.{Carried}",
            "high", null);

    /// <summary>The deferred result for a component whose family type is not loaded, with the
    /// finding when the design named a family.</summary>
    public static (CreateResult Result, InapplicableIntent? Intent) Missing(
        CreateFamilyCommand command, bool familyInProject = false)
    {
        ArgumentNullException.ThrowIfNull(command);
        // With no family named, the result is deferred as missing and carries no finding. With a
        // named family it needs user input and carries the missing-family finding.
        // LibraryFamilyMiss.Decide receives this pair.
        return LibraryFamilyMiss.Decide(command, familyInProject,
            command.Family.IsEmpty
                ? (CreateResult.DeferredMissingFamily, null)
                : (CreateResult.DeferredNeedsUserInput,
                    MissingFamilyIntent(command.SourceName, command.Family, command.FamilyTypeName)));
    }

    /// <summary>The finding for a family type that is not loaded.</summary>
    public static InapplicableIntent MissingFamilyIntent(string sourceName, RevitName family, RevitName typeName) =>
        new(sourceName, "family_type", $"{family.Value} : {typeName.Value}", "(no family placed)",
            $"the family type '{family.Value} : {typeName.Value}' is not loaded in the document; Insert → Load Family "
            + $"the exact family (or pick a loaded type) so Revit places the family the design chose.{Carried}",
            "high", null);
}
