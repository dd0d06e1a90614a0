namespace RevitAddin.Core;

/// <summary>
/// Builds the inapplicable-intent rows for a family row the add-in could not place as asked.
/// Every row offers the pick-a-library-family action.
/// </summary>
public static class LibraryFamilyRow
{
    /// <summary>The one field a delivered family replaces: the name the row requested.</summary>
    public const string Field = "family_type";

    /// <summary>The element prefix every row's element uses.</summary>
    public const string ElementPrefix = "family_types/";

    /// <summary>
    /// Maps a row to the element and field an intent names. For example Category "Doors" and
    /// TypeName "D1" give ("family_types/Doors/D1", "family_type"). The field is always the same.
    /// </summary>
    public static (string Element, string Field) KeyFor(LibraryRowKey key)
    {
        // A default LibraryRowKey holds null strings, so both parts are checked. An empty category
        // is allowed and gives "family_types//D1".
        ArgumentNullException.ThrowIfNull(key.Category);
        // The type name closes the element path, so it must be non-empty.
        ArgumentException.ThrowIfNullOrEmpty(key.TypeName);
        return (ElementPrefix + key.Category + "/" + key.TypeName, Field);
    }

    /// <summary>Nothing in the project or a library holds the name at all.</summary>
    public static InapplicableIntent For(LibraryRowKey key, string requested) => Row(key, requested,
        $"No family in this project or in your family libraries matches '{key.TypeName}'. " +
        "Pick a family, or add a library.");

    /// <summary>The row's named family when the project holds it, the kind's own otherwise.</summary>
    public static InapplicableIntent? For(IElementCommand command, bool familyInProject = false)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A command that yields no row key gets no report at all.
        if (LibraryFamilyLoading.RowKey(command) is not { } key) return null;
        var requested = LibraryFamilyLoading.Requested(command);
        // The type-missing wording needs three things: the caller's word that the family is in the
        // project, and both authored names. Without them the row falls back to the plain no-match
        // message.
        if (familyInProject && LibraryFamilyLoading.AuthoredFamily(command) is { } family
            && LibraryFamilyLoading.AuthoredType(command) is { } type)
        {
            return TypeMissing(key, requested, family, type);
        }
        return For(key, requested);
    }

    /// <summary>
    /// No family here fits the spec. The row names what the spec needs and supplies no fallback.
    /// </summary>
    public static InapplicableIntent ContentMissing(LibraryRowKey key, string requested,
            bool librariesHoldTheCategory)
    {
        // This builds the intent itself rather than through Row, because this row also carries the
        // host setup gap for the category.
        var (element, field) = KeyFor(key);
        // The advice depends on whether a library holds the category: pick from the libraries, or
        // first obtain Revit content.
        var choice = librariesHoldTheCategory
            ? $"No {key.Category} family in this project fits '{key.TypeName}', and Lanlafen AI loads one from your family " +
              $"libraries only when you agree to it. Load a {key.Category} family into the project (for example from " +
              $"Autodesk's content library), or pick one from your libraries for this type, then apply again."
            : $"Your family libraries hold no {key.Category} family for '{key.TypeName}', and Lanlafen AI " +
              $"ships no families. Load Revit content for {key.Category} (for example from Autodesk's content library) " +
              "into the project or a family library, then pick it for this type.";
        // High severity, with nothing placed as the actual. The stated-type advice is appended
        // only for kinds the name alone does not fix.
        return new InapplicableIntent(element, field, requested, ActualNothingPlaced,
            choice + StatedTypeRoute(key.Category),
            "high", null, PickLibraryFamilyAction,
            HostSetupGap.LoadableFamily(key.Category));
    }

    /// <summary>
    /// The advice to state the type, omitted for a kind where the name is the whole fix.
    /// </summary>
    private static string StatedTypeRoute(string category) =>
        HostTypeResolution.FixesTheKind(category) ? ""
        : $" Lanlafen AI never places a loaded {category} family by its name alone for a type it decides, since a {category} " +
          "family can be any of several products. To use a loaded family, state the type: give the element its family and type with family_type_provenance stated:<source>, or apply it with the CAD family match.";

    /// <summary>The family is in the project but holds no such type.</summary>
    public static InapplicableIntent TypeMissing(LibraryRowKey key, string requested, string familyName,
            string typeName) => Row(key, requested,
        $"The family '{familyName}' is in this project but has no type '{typeName}'. " +
        "Pick a family, or add the type in Revit.");

    /// <summary>
    /// Another loaded family was placed for the asked one. The actual names the family placed,
    /// with a low severity.
    /// </summary>
    public static InapplicableIntent Substituted(LibraryRowKey key, string requested, string placedName) =>
        Row(key, requested,
            $"Placed '{placedName}' in place of '{requested}'. Pick a family to replace it, or add a library.",
            "low", placedName);

    /// <summary>
    /// Lanlafen AI chose a loaded family for a row the design named with no family at all.
    /// Actual holds the placed family's own name, so the model sees what it asked for and
    /// what came back, but no substitution is claimed: the design never named one.
    /// </summary>
    public static InapplicableIntent Chosen(LibraryRowKey key, string requested, string placedName) =>
        Row(key, requested,
            $"Lanlafen AI chose '{placedName}' for '{requested}' (the design names no Revit family). Pick a " +
            "family to replace it, or add a library.",
            "low", placedName);

    /// <summary>
    /// A library type placed with a size that could not be matched. A low severity, with what
    /// was placed as the actual.
    /// </summary>
    public static InapplicableIntent Unsizable(LibraryRowKey key, string requested, string placed,
            string reason) => Row(key, requested, reason, "low", placed);

    /// <summary>
    /// The door families in the project do not fit the design.
    /// </summary>
    public static InapplicableIntent NoFamilyFits(LibraryRowKey key, string requested) => Row(key, requested,
        $"The door families in this project do not fit '{key.TypeName}' as designed (its operation or " +
        "number of leaves). Pick a family, or add a library.");

    /// <summary>
    /// A library family the host could not load at all.
    /// </summary>
    public static InapplicableIntent LoadFailed(
        LibraryRowKey key, string requested, string familyName, string libraryName, string reason) => Row(key, requested,
            $"Lanlafen AI could not load the family '{familyName}' from your library '{libraryName}': {reason}. " +
            "Pick another family, or fix the family file.");

    /// <summary>The actual a refusal off this surface carries: nothing is placed.</summary>
    private const string ActualNothingPlaced = "(no family placed)";

    /// <summary>The action every row offers.</summary>
    private const string PickLibraryFamilyAction = "pick_library_family";

    /// <summary>
    /// The defaults are high severity and nothing placed. Substituted, Chosen and Unsizable pass
    /// "low" and the placed name instead.
    /// </summary>
    private static InapplicableIntent Row(LibraryRowKey key, string requested, string reason,
            string severity = "high", string actual = ActualNothingPlaced)
    {
        // Every row goes through KeyFor, so a row with a null category or an empty type name
        // throws here.
        var (element, field) = KeyFor(key);
        return new InapplicableIntent(element, field, requested, actual, reason, severity, null,
            PickLibraryFamilyAction);
    }
}
