namespace RevitAddin.Core;

/// <summary>
///     Mapping from loadable-family intent commands to the non-creating intent raised when
///     the family isn't loaded in the target model.
/// </summary>
public static class LoadableFamilyInapplicableIntent
{
    /// <summary>The sole field emitted.</summary>
    public const string Field = "family_loaded";

    /// <summary>
    ///     Plural element domain and singular family word per kind; an unmapped kind throws.
    /// </summary>
    private static (string Plural, string Family) Descriptor(LoadableFamilyKind kind) => kind switch
    {
        LoadableFamilyKind.Door => ("doors", "door"),
        LoadableFamilyKind.Window => ("windows", "window"),
        LoadableFamilyKind.Column => ("columns", "column"),
        LoadableFamilyKind.Beam => ("beams", "beam"),
        LoadableFamilyKind.Brace => ("braces", "brace"),
        LoadableFamilyKind.Footing => ("footings", "footing"),
        LoadableFamilyKind.Component => ("components", "component"),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unmapped loadable-family kind."),
    };

    /// <summary>The plural element domain for a family kind.</summary>
    public static string ElementFor(LoadableFamilyKind kind) => Descriptor(kind).Plural;

    /// <summary>The LoadableFamilyKind mapping for a command, null for non-loadable commands.</summary>
    /// <remarks>
    ///     door/window (CreateOpeningCommand split by IsWindow), column (CreateColumnCommand),
    ///     beam (CreateBeamCommand), brace (CreateMemberCommand), footing (CreateFootingCommand
    ///     and CreatePileCommand), and Component (CreateFamilyCommand). Every other command
    ///     falls through to null.
    /// </remarks>
    public static LoadableFamilyKind? ForCommand(IElementCommand command) => command switch
    {
        CreateOpeningCommand opening => opening.IsWindow ? LoadableFamilyKind.Window : LoadableFamilyKind.Door,
        CreateColumnCommand => LoadableFamilyKind.Column,
        CreateBeamCommand => LoadableFamilyKind.Beam,
        CreateMemberCommand => LoadableFamilyKind.Brace,
        CreateFootingCommand or CreatePileCommand => LoadableFamilyKind.Footing,
        CreateFamilyCommand => LoadableFamilyKind.Component,
        _ => null,
    };

    /// <summary>
    ///     The refusal for a loadable kind with no family loaded: fixed wording and "high"
    ///     confidence.
    /// </summary>
    public static InapplicableIntent Missing(LoadableFamilyKind kind)
    {
        // Throws for an unmapped kind before any wording is built.
        var (element, family) = Descriptor(kind);
        // The plural in the message is built from the family word, apart from the element domain,
        // though both agree for every mapped kind.
        var plural = family + "s";
        // For Door: element "doors", and the message reads "generated doors but this Revit project
        // has no door family loaded".
        return new InapplicableIntent(
            element,
            Field,
            $"a {family} family loaded in the project",
            $"no {family} family is loaded",
            $"Lanlafen AI generated {plural} but this Revit project has no {family} family loaded, " +
            $"so they can't be placed. In Revit, use Insert → Load Family (or 'Load Autodesk " +
            $"Family') to add a {family} family, or add a family library that has one — Lanlafen AI " +
            $"will place the {plural} automatically once a {family} family is available.",
            "high");
    }
}
