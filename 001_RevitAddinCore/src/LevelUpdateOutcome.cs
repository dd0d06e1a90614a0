
namespace RevitAddin.Core;

/// What re-elevating or renaming owned levels once did to the model — see <c>RevitLevelUpdater</c> and <c>LevelUpdatePlanner</c>.
public readonly record struct LevelUpdateOutcome(
    int Updated, LevelUpdateStatus Status, IReadOnlyList<long> UnownedJoinElementIds,
    bool OnlyRevitRefusals = false);

/// The inapplicable-intent findings for level updates. Each names why a level or story is not the
/// form the design asked for, and what restores it.
public static class LevelUpdateFindings
{
    /// The non-element batch the findings below are grouped under.
    public const string BatchElement = "Update Levels";

    /// <summary>
    /// The field the parked finding files under.
    /// </summary>
    public const string BatchField = "update";

    /// The field elevation updates and the name-collision finding file under.
    public const string ElevationField = "elevation";

    /// The field renames and the derived-name finding file under.
    public const string NameField = "name";

    /// The field the held-elevation finding files under: a level the model does not own already stands
    /// at the story's elevation.
    public const string ElevationHeldField = "elevation_held";

    /// The field the shared-elevation finding files under: two building stories standing at one
    /// elevation, with one level there.
    public const string LevelBindingField = "level";

    /// The field the building-story-flag findings file under.
    public const string StoryFlagField = "is_building_story";

    /// The field an update of the given kind files under.
    public static string FieldOf(LevelUpdateKind kind) => kind switch
    {
        LevelUpdateKind.Rename => NameField,
        LevelUpdateKind.SetBuildingStory => StoryFlagField,
        _ => ElevationField,
    };

    public static InapplicableIntent Parked(IReadOnlyList<long> unownedJoinElementIds)
    {
        ArgumentNullException.ThrowIfNull(unownedJoinElementIds);
        // The text depends on whether unowned joins were reported. An empty list gives the generic
        // rollback reason, and the ids are listed in the order given, separated by ", ".
        string why = unownedJoinElementIds.Count > 0
            ? "re-elevating an owned level broke a wall join that could not be resolved without modifying an "
            + $"unowned (human/template) wall (element id(s) {string.Join(", ", unownedJoinElementIds)}); "
            + "Lanlafen AI will not change geometry it does not own — unjoin those walls in Revit, or adjust the "
            + "level move so the join is not broken"
            : "the Update Levels transaction rolled back on repeated attempts (e.g. a hosted wall could not be "
            + "regenerated at the new elevation) — check the owned levels and the walls hosted on them";
        // Filed against the batch, not a story, because parking covers the whole Update Levels
        // demand.
        return new InapplicableIntent(
            BatchElement, BatchField, "rename / re-elevate owned level(s) to match the DSL",
            "dropped after repeated failed attempts (parked until the next model change)", why, "high");
    }

    /// A level named like the story exists but is not owned, so it is not moved and the story's
    /// elements are built at its elevation.
    public static InapplicableIntent NameCollision(
        string storyName, double requestedElevationMeters, double existingElevationMeters)
    {
        // The story name keys the finding, so a null or empty name throws.
        ArgumentException.ThrowIfNullOrEmpty(storyName);
        // The gap is unsigned. Example: requested 3.5 m, existing 3.0 m gives 0.5 m.
        var gap = Math.Abs(existingElevationMeters - requestedElevationMeters);
        // Invariant culture keeps '.' as the decimal mark in every locale, so 3.5 never prints as
        // "3,5".
        var why = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "a level named '{0}' already exists in this document and Lanlafen AI does not own it "
            + "(a human's or the template's), so it will not be moved. Level resolution matches by name before "
            + "elevation, so every element on this story is built {1}m from where the DSL puts it. Either "
            + "accept the existing height into the design (\"Match Revit\"), rename the DSL story so Lanlafen AI can "
            + "provision its own level at {2}m, or move the level yourself in Revit.",
            storyName, gap, requestedElevationMeters);
        // Of these findings, only this one passes a further value, the existing elevation.
        return new InapplicableIntent(
            storyName, ElevationField,
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{requestedElevationMeters}m"),
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{existingElevationMeters}m"),
            why, "high",
            existingElevationMeters);
    }

    /// Two building stories stand at one elevation in the document, with one level there, bound to
    /// <paramref name="boundStory"/> and not owned. The finding names <paramref name="otherStory"/>,
    /// whose elements are built on that level; Lanlafen AI writes nothing.
    public static InapplicableIntent ElevationShared(
        string boundStory, string otherStory, string levelName, double elevationMeters)
    {
        ArgumentException.ThrowIfNullOrEmpty(boundStory);
        ArgumentException.ThrowIfNullOrEmpty(otherStory);
        // The level name is only null-checked, so an empty name is accepted here, unlike the story
        // names.
        ArgumentNullException.ThrowIfNull(levelName);
        var why = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "stories '{0}' and '{1}' both stand at {2}m and both are building stories, but this document has one "
            + "level at that elevation — '{3}', which Lanlafen AI binds to '{0}' and does not own. Lanlafen AI will not "
            + "create a second level at the same elevation, so '{1}' has no level of its own: its elements are "
            + "built on '{3}' and read back as '{0}'. Give '{1}' its own elevation, or merge the two stories.",
            boundStory, otherStory, elevationMeters, levelName);
        // Keyed by the story that has no level of its own, not by the bound story.
        return new InapplicableIntent(
            otherStory, LevelBindingField,
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"a level of its own at {elevationMeters}m"),
            $"built on '{levelName}' (story '{boundStory}')", why, "high");
    }

    /// Revit refused to set the level's 'Building Story' flag.
    public static InapplicableIntent StoryFlagReadOnly(string levelName, bool requested, string reason)
    {
        ArgumentException.ThrowIfNullOrEmpty(levelName);
        // Keyed by the level, not a story. The expected and actual texts are always each other's
        // opposite.
        return new InapplicableIntent(
            levelName, StoryFlagField, requested ? "a building story" : "a datum (not a building story)",
            requested ? "a datum (not a building story)" : "a building story",
            "Revit refused to set the level's 'Building Story' flag (" + reason + ") — on some "
            + "templates the parameter is read-only. Set it in Revit, or change the story's flag in the design "
            + "back.", "high");
    }

    /// The story is bound to a template level whose 'Building Story' flag disagrees with the design;
    /// Lanlafen AI does not change that level.
    public static InapplicableIntent BoundStoryFlag(string storyName, string levelName, bool requested)
    {
        ArgumentException.ThrowIfNullOrEmpty(storyName);
        ArgumentNullException.ThrowIfNull(levelName);
        var why = $"'{levelName}' belongs to the template, so Lanlafen AI does not change it. Flip its 'Building "
            + $"Story' check box in Revit to match, or change the story '{storyName}' in the design to match the "
            + $"level. Renaming the level changes nothing: it stays bound, and Lanlafen AI never adopts it.";
        // Keyed by the story, because the template level is left unchanged.
        return new InapplicableIntent(
            storyName, StoryFlagField, requested ? "a building story" : "a datum (not a building story)",
            requested ? "a datum (not a building story)" : "a building story", why, "high");
    }

    /// A level the model does not own holds the story's name, so the story got its own level under
    /// <paramref name="derivedName"/>.
    public static InapplicableIntent NameDerived(
        string storyName, double elevationMeters, string derivedName, double holderElevationMeters)
    {
        ArgumentException.ThrowIfNullOrEmpty(storyName);
        ArgumentException.ThrowIfNullOrEmpty(derivedName);
        // Expected and actual differ only in the level name at one elevation. The holder's
        // elevation appears only in the explanation. Low severity, since the story still got its
        // own level.
        return new InapplicableIntent(
            storyName, NameField,
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"level '{storyName}' at {elevationMeters}m"),
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"level '{derivedName}' at {elevationMeters}m"),
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "the level '{0}' at {1}m is not Lanlafen AI's (a human's or the template's), so Lanlafen AI did not rename it. "
                + "The story '{0}' got its own level at {2}m, named '{3}'. Rename or delete the other '{0}' in Revit "
                + "and Lanlafen AI renames '{3}' to '{0}' on the next apply.",
                storyName, holderElevationMeters, elevationMeters, derivedName),
            "low");
    }

    /// A level the model does not own already stands at the requested elevation, so the story's
    /// elements are built on it and the story itself is not provisioned.
    public static InapplicableIntent ElevationHeld(string storyName, double elevationMeters, string holderName)
    {
        ArgumentException.ThrowIfNullOrEmpty(storyName);
        ArgumentException.ThrowIfNullOrEmpty(holderName);
        var why = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "the level '{0}' already stands at {1}m and Lanlafen AI does not own it (a human's or the template's), so Lanlafen "
            + "AI will not rename or delete it, and will not put a second level on the same elevation. This story's "
            + "elements are built on '{0}' at the right height, but the story '{2}' itself — its name and whether it is a "
            + "building story — is missing from Revit and from the IFC export. Rename the DSL story to '{0}' to accept "
            + "the existing level, or rename, move or delete '{0}' in Revit so Lanlafen AI can provision '{2}'.",
            holderName, elevationMeters, storyName);
        // Same elevation on both sides, differing only in the level name. Low severity, since
        // elements stand at the right height.
        return new InapplicableIntent(
            storyName, ElevationHeldField,
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"level '{storyName}' at {elevationMeters}m"),
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"level '{holderName}' at {elevationMeters}m"),
            why, "low");
    }
}
