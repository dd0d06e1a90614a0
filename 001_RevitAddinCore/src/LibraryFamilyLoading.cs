namespace RevitAddin.Core;

/// <summary>
/// Reads which family and type an authored request names, and finds that family in the library.
/// </summary>
public static class LibraryFamilyLoading
{
    /// <summary>The family an authored request asks for, or null when it authors none or the library holds no such family.</summary>
    public static LibraryFamily? Find(IElementCommand command, LibraryFamilyIndex index)
    {
        ArgumentNullException.ThrowIfNull(index);
        // This is null for tool-decided types and for strip footings, whatever family the command
        // carries.
        string? family = AuthoredFamily(command);
        if (family is null) return null;
        // A DSL category, when given, is matched exactly first. The IFC kind check decides only
        // when no family of that name has that category. An empty category counts as none.
        string? dslCategory = AnyCategoryKindDslCategory(command);
        LibraryFamily? preferred = dslCategory is { Length: > 0 }
            ? index.Find(family, candidate => candidate.Category == dslCategory)
            : null;
        return preferred ?? index.Find(family, candidate => FitsTheKind(command, candidate));
    }

    /// <summary>
    /// Only component and elevator requests carry a category for the exact match. Other kinds go
    /// straight to the kind check.
    /// </summary>
    private static string? AnyCategoryKindDslCategory(IElementCommand command) =>
        command switch
        {
            CreateFamilyCommand family => family.DslCategory,
            CreateElevatorCommand elevator => elevator.DslCategory,
            _ => null,
        };

    /// <summary>The family name the request authored, or null when it authors none.</summary>
    public static string? AuthoredFamily(IElementCommand command) =>
        command.Authority == TypeAuthority.FennoRaDecidesType
            ? null  // the tool decides the family too; the AI authored no family for it
            : command switch
            {
                CreateFamilyCommand { Family: { IsEmpty: false } name } => name.Value,
                CreateOpeningCommand { Family: { IsEmpty: false } name } => name.Value,
                CreateColumnCommand { Family: { IsEmpty: false } name } => name.Value,
                CreateBeamCommand { Family: { IsEmpty: false } name } => name.Value,
                CreateFootingCommand { FootingKind: "strip" } => null,
                CreateFootingCommand { Family: { IsEmpty: false } name } => name.Value,
                CreatePileCommand { Family: { IsEmpty: false } name } => name.Value,
                CreateElevatorCommand { Family: { IsEmpty: false } name } => name.Value,
                _ => null,
            };

    /// <summary>The DSL category/type pair a library pick is reported under, from the same mapping row the pick came from.</summary>
    public static LibraryRowKey? RowKey(IElementCommand command) =>
        command switch
        {
            CreateFamilyCommand c => new(c.DslCategory, c.DslTypeName.Length > 0 ? c.DslTypeName : c.FamilyTypeName.Value),
            CreateOpeningCommand { DslTypeName: { Length: > 0 } type } c => new(c.DslCategory, type),
            CreateColumnCommand { DslTypeName: { Length: > 0 } type } c => new(c.DslCategory, type),
            CreateBeamCommand { DslTypeName: { Length: > 0 } type } c => new(c.DslCategory, type),
            CreateFootingCommand { FootingKind: "strip" } => null,
            CreateFootingCommand { DslTypeName: { Length: > 0 } type } c => new(c.DslCategory, type),
            CreatePileCommand { DslTypeName: { Length: > 0 } type } c => new(c.DslCategory, type),
            CreateElevatorCommand { DslTypeName: { Length: > 0 } type } c => new(c.DslCategory, type),
            _ => null,
        };

    /// <summary>
    /// The type the request named, printed the way a library row names it: family and type
    /// joined, or whichever of them it names. Only text.
    /// </summary>
    public static string Requested(IElementCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // This runs before the authority test. A component or elevator with no family name reports
        // its bare type name even when the tool decides the type, and that name may be empty.
        string? bareType = command switch
        {
            CreateFamilyCommand { Family.IsEmpty: true } fam => fam.FamilyTypeName.Value,
            CreateElevatorCommand { Family.IsEmpty: true } elevator => elevator.FamilyTypeName.Value,
            _ => null,
        };
        if (bareType is not null) return bareType;
        string family = AuthoredFamily(command) ?? "";
        string? type = AuthoredType(command);
        // Family "Door" with type "900x2100" gives "Door : 900x2100", and a family alone gives
        // "Door". With neither, it gives the row's DSL type name, else empty text.
        return family.Length > 0
            ? type is not null ? family + " : " + type : family
            : type ?? RowKey(command)?.TypeName ?? "";
    }

    /// <summary>The type the request named, authored through the category map.</summary>
    public static string? AuthoredType(IElementCommand command) =>
        command.Authority == TypeAuthority.FennoRaDecidesType
            ? null  // the tool decides the type; the AI did not author one for it
            : command switch
            {
                CreateFamilyCommand { TypeNameAuthored: true } c => c.FamilyTypeName.Value,
                CreateOpeningCommand { TypeName: { IsEmpty: false } type } c => type.Value,
                CreateColumnCommand { TypeName: { IsEmpty: false } type } c => type.Value,
                CreateBeamCommand { TypeName: { IsEmpty: false } type } c => type.Value,
                CreateFootingCommand { FootingKind: "strip" } => null,
                CreateFootingCommand { TypeName: { IsEmpty: false } type } c => type.Value,
                CreatePileCommand { TypeName: { IsEmpty: false } type } c => type.Value,
                CreateElevatorCommand { TypeName: { IsEmpty: false } type } c => type.Value,
                _ => null,
            };

    /// <summary>
    /// True when the family's category maps to the IFC class the request's kind asks for —
    /// openings by whether they are windows or doors — or when the kind asks for none.
    /// </summary>
    public static bool FitsTheKind(IElementCommand command, LibraryFamily family)
    {
        ArgumentNullException.ThrowIfNull(family);
        // Piles share IfcFooting with footings, and openings split on IsWindow.
        string? kind = command switch
        {
            CreateOpeningCommand opening => opening.IsWindow ? "IfcWindow" : "IfcDoor",
            CreateColumnCommand => "IfcColumn",
            CreateBeamCommand => "IfcBeam",
            CreateFootingCommand => "IfcFooting",
            CreatePileCommand => "IfcFooting",
            _ => null,
        };
        // Kinds with no IFC class, such as components and elevators, accept a family of any
        // category.
        return kind is null || string.Equals(
            FamilyLibraryMapping.IfcTypeFor(family.Category, false), kind, StringComparison.Ordinal);
    }
}
