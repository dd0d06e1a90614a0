using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// The one door through which the design's Reference Level reaches a structural framing.
///
/// This only sets the owning level the design asked for and stops there. It does not
/// move the member's line, and it never moves the level itself.
/// </summary>
internal static class RevitFramingReferenceLevel
{
    /// <summary>
    /// One field key for both the clean and the refused outcome, so the two reports pair up per
    /// member.
    /// </summary>
    private const string Field = "level";

    /// <summary>
    /// Holds <paramref name="level"/> as <paramref name="framing"/>'s level, and
    /// returns whether it ended up holding it. A framing that already holds the named
    /// level is not written again and counts as held. A missing, non-id or read-only
    /// parameter, or a refused assignment, counts as not held.
    /// </summary>
    public static bool Hold(FamilyInstance framing, Level level)
    {
        ArgumentNullException.ThrowIfNull(framing);
        ArgumentNullException.ThrowIfNull(level);

        var parameter = framing.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
        // The existing value is checked first, so a read-only parameter that already holds the
        // level counts as held. Set is tried only on a writable parameter that holds another id.
        return parameter is not null
            && parameter.StorageType == StorageType.ElementId
            && (parameter.AsElementId() == level.Id
                || (!parameter.IsReadOnly && parameter.Set(level.Id)));
    }

    /// <summary>
    /// Holds <paramref name="level"/> on the member a create command just returned,
    /// and records the outcome: clean when the parameter holds the design's level,
    /// otherwise a low-severity finding that names both the level Revit kept and the
    /// level the design asked for.
    /// </summary>
    public static void HoldOnCreate(
        FamilyInstance framing, Level level,
        string element, IInapplicableIntentSink? findings, ILogger log)
    {
        if (Hold(framing, level))
        {
            findings?.ReportClean(element, Field);
            return;
        }

        // The level is read back after the refusal. The name is null when the parameter is missing
        // or its id resolves to no element, and the report then shows "(none)".
        ReportRefused(LiveLevelName(framing), level, element, findings, log);
    }

    private static string? LiveLevelName(FamilyInstance framing)
    {
        var parameter = framing.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
        var id = parameter?.AsElementId();
        return id is null ? null : framing.Document.GetElement(id)?.Name;
    }

    private static void ReportRefused(
        string? live, Level level, string element,
        IInapplicableIntentSink? findings, ILogger log)
    {
        log.Warning(
            "forward apply: {Element} stays on Reference Level {Live}; Revit refused {Level}",
            element, live, level.Name);

        findings?.Report(new InapplicableIntent(
            element, Field,
            Requested: level.Name,
            Actual: live ?? "(none)",
            Reason: $"Revit placed this framing on the level nearest its line, '{live}', " +
                    $"and refused the design's Reference Level '{level.Name}'; the line " +
                    $"stands where the design puts it",
            Severity: "low"));
    }
}
