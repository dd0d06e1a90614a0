namespace RevitAddin.Core;

/// <summary>
/// Decides the library records an authored family request settles on text alone.
/// </summary>
public static class LibraryFamilyMiss
{
    /// <summary>
    /// Held for the user's input under the library's row when the library has one for the
    /// request, else the withoutLibraries answer.
    /// </summary>
    public static (CreateResult Result, InapplicableIntent? Intent) Decide(
        IElementCommand command, bool familyInProject,
        (CreateResult, InapplicableIntent?) withoutLibraries)
    {
        ArgumentNullException.ThrowIfNull(command);

        InapplicableIntent? no_type = LibraryFamilyRow.For(command, familyInProject);
        // Without a library row, the caller's answer passes through unchanged. With one, the
        // request is deferred for user input under that row.
        return no_type is null
            ? withoutLibraries
            : (CreateResult.DeferredNeedsUserInput, no_type);
    }

    /// <summary>
    /// The library row for an opening that does not stand on its designed type: what it asked
    /// for and the family and type placed instead. A chosen row when the request authored no
    /// identity, a substituted one otherwise; null when it stands on its designed type or has no row.
    /// </summary>
    public static InapplicableIntent? Substituted(CreateOpeningCommand command,
        OpeningSymbolInfo identitySource, OpeningSymbolInfo placed, bool authoredTypeLoaded)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(identitySource);
        ArgumentNullException.ThrowIfNull(placed);

        // A request with no row key, such as an opening with no DSL type name, gets no row before
        // any identity check.
        if (LibraryFamilyLoading.RowKey(command) is not { } key ||
            StandsOnItsDesignedType(command, identitySource, placed, authoredTypeLoaded))
            return null;

        string requested = LibraryFamilyLoading.Requested(command);
        // This has the same "Family : Type" shape that Requested prints, so both sides of the row
        // read alike.
        string actual = placed.FamilyName + " : " + placed.Name;
        var (family, type) = OpeningSymbolSelection.AuthoredIdentity(command);
        // The row is Chosen when the request authored neither family nor type, so the library made
        // the pick.
        return family.Length == 0 && type.Length == 0
            ? LibraryFamilyRow.Chosen(key, requested, actual)
            : LibraryFamilyRow.Substituted(key, requested, actual);
    }

    // True when the placed identity is the one the request authored: by family and type, by
    // type alone, or by its DSL type name.
    private static bool StandsOnItsDesignedType(CreateOpeningCommand command,
        OpeningSymbolInfo identitySource, OpeningSymbolInfo placed, bool authoredTypeLoaded)
    {
        var (family, type) = OpeningSymbolSelection.AuthoredIdentity(command);
        if (family.Length > 0)
            return OpeningSymbolSelection.IsNamedByDesign(identitySource, family, type) ||
                   OpeningSymbolSelection.HonorsAnUnloadedAuthoredType(placed, command, authoredTypeLoaded);

        // A type the tool minted is compared by its base name, so a mint from the authored type
        // still counts as designed.
        string name = identitySource.MintedByFennoRa
            ? SymbolTypeMint.BaseTypeName(identitySource.Name)
            : identitySource.Name;
        // A type authored alone is matched by exact name, and the family is not checked.
        if (type.Length > 0) return name == type;

        // With nothing authored, the Revit form of the DSL type name may match either the type
        // name or the family name.
        string asked = RevitName.FromDsl(command.DslTypeName).Value;
        return name == asked || identitySource.FamilyName == asked;
    }

    /// <summary>
    /// The Component row for a component whose plan allowance no one could have met: the type's own
    /// dimensions name the size the family actually carries. Null when there is no size row, the
    /// plan could meet its allowance, or the request names no type.
    /// </summary>
    public static InapplicableIntent? Unsizable(CreateFamilyCommand command,
        LiveSymbol placed, InapplicableIntent? sizeRow)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(placed);

        // All three conditions must hold, and the row reuses the size row's Actual and Reason. A
        // component's key falls back to FamilyTypeName, which may be empty, and then no row is
        // made.
        return sizeRow is not null
            && ComponentPlanSize.IsUnsizable(command, placed)
            && LibraryFamilyLoading.RowKey(command) is { TypeName: { Length: > 0 } type } key
            ? LibraryFamilyRow.Unsizable(key, LibraryFamilyLoading.Requested(command),
                sizeRow.Actual, sizeRow.Reason)
            : null;
    }

    /// <summary>
    /// The library row for an opening held as its operation: no family fits the type it named.
    /// Null when the request has no row.
    /// </summary>
    public static InapplicableIntent? HeldForItsOperation(CreateOpeningCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);

        return LibraryFamilyLoading.RowKey(command) is { } key
            ? LibraryFamilyRow.NoFamilyFits(key, LibraryFamilyLoading.Requested(command))
            : null;
    }

    /// <summary>
    /// The library row for a request whose authored type the library may lack: what it asked
    /// for, and whether any library family files under its category. Null when the tool decides
    /// the type or the request names no category.
    /// </summary>
    public static InapplicableIntent? MayPickTypeGap(IElementCommand command, LibraryFamilyIndex? index)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (command.Authority == TypeAuthority.FennoRaDecidesType ||
            LibraryFamilyLoading.RowKey(command) is not { Category.Length: > 0 } key)
            return null;

        // A missing index counts as no family filed under the category.
        return LibraryFamilyRow.ContentMissing(key, LibraryFamilyLoading.Requested(command),
            index?.Families.Any(family => family.Category == key.Category) is true);
    }
}
