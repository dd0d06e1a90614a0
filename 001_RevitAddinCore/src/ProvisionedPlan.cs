namespace RevitAddin.Core;

/// <summary>Condition of a plan Lanlafen AI owns the name of, read without editing anything.</summary>
public sealed record ProvisionedPlanState(
    string Name,
    long ViewTemplateId,
    long ProvisionedViewTemplateId,
    bool CropActive,
    int FilterCount);

/// <summary>
/// Everything the plan's state needs from Revit. <paramref name="Contents"/> are the plan's own
/// drawn categories, each already resolved against the category table — never an
/// id. <paramref name="Sheets"/> and <paramref name="Views"/> are the sheets the plan is <i>placed
/// on</i> and the views that <i>reference</i> it.
/// </summary>
public sealed record ProvisionedPlanFacts(
    ProvisionedPlanState State,
    IReadOnlyList<PlanContent> Contents,
    IReadOnlyList<string> Sheets,
    IReadOnlyList<string> Views);

/// <summary>
/// Whether a Lanlafen AI plan may be rebuilt from the snapshot (SPEC §12 Gap 1).
/// A plan a person has since drawn in, placed on a sheet, made other views depend on, or edited
/// produces a reason. Facts in, reason out, pure.
/// </summary>
public static class ProvisionedPlan
{
    public const string NameSuffix = " - Lanlafen AI";

    /// <summary>
    /// These belong to the view rather than to anything drawn in it, so they never count as a
    /// person's drawing.
    /// </summary>
    private static readonly HashSet<string> ViewParts = new(StringComparer.Ordinal)
    {
        "OST_CropBoundary", "OST_Viewers", "OST_SectionBox", "OST_SunStudy",
    };

    public static string NameFor(string levelName) => levelName + NameSuffix;

    /// <summary>
    /// Null means no person's work was found and the plan may be rebuilt. Otherwise every use found
    /// is listed in one reason.
    /// </summary>
    public static string? PersonsWork(ProvisionedPlanFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var uses = new List<string>();

        // Only drawable contents not owned by Lanlafen AI count. They are grouped by category and
        // sorted ordinally so the reason reads the same each time: three doors and one wall read
        // "3 Doors, 1 Walls".
        var drawn = facts.Contents
            .Where(content => content.Drawable && !content.OwnedByFennoRa
                && !ViewParts.Contains(content.BuiltInCategory))
            .GroupBy(content => content.Category, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => $"{group.Count()} {group.Key}")
            .ToArray();
        if (drawn.Length > 0)
            uses.Add("drawn in it: " + string.Join(", ", drawn));

        if (facts.Sheets.Count > 0)
            uses.Add("placed on sheet " + string.Join(", ", facts.Sheets));
        if (facts.Views.Count > 0)
            uses.Add("views that depend on it: " + string.Join(", ", facts.Views));

        var edited = EditedFields(facts.State);
        if (edited.Length > 0)
            uses.Add("edited: " + string.Join(", ", edited));

        return uses.Count == 0 ? null :
            $"A person's work is in Lanlafen AI's plan '{facts.State.Name}' " +
            $"({string.Join("; ", uses)}); the story and its plan are kept.";
    }

    /// Renamed, re-templated, cropped, or filtered by hand.
    private static string[] EditedFields(ProvisionedPlanState state)
    {
        List<string> edited = new();
        // Only the suffix is checked, and case-sensitively, so a changed level part of the name
        // still counts as unedited.
        if (!state.Name.EndsWith(NameSuffix, StringComparison.Ordinal))
            edited.Add("name");
        if (state.ViewTemplateId != state.ProvisionedViewTemplateId)
            edited.Add("view template");
        // Any active crop counts, whatever its extent.
        if (state.CropActive)
            edited.Add("crop region");
        if (state.FilterCount > 0)
            edited.Add("view filters");
        return edited.ToArray();
    }
}
