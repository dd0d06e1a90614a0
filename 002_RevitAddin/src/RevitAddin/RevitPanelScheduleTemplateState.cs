using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using RevitAddin.Core;
using System.Text.Json.Nodes;

namespace RevitAddin;

/// <summary>
/// Reads a Revit panel schedule template into a JSON state. The state holds
/// the template's type and configuration, its display flags, and for each
/// section the cells, column widths and row heights. It also returns the
/// load classification ids alongside.
/// </summary>
internal static class RevitPanelScheduleTemplateState
{
    /// <summary>
    /// This order sets each entry's index in "sections": 0 is header, 1 is body, 2 is summary. The
    /// footer section is never read.
    /// </summary>
    private static readonly SectionType[] Sections =
        [SectionType.Header, SectionType.Body, SectionType.Summary];

    /// <summary>
    /// A section Revit does not return yields a null entry, and so does a
    /// width or height Revit refuses to report.
    /// </summary>
    internal static PanelScheduleTemplateReading Read(PanelScheduleTemplate template)
    {
        PanelScheduleData data = template.GetTableData();

        // The flags are stored by position with no names, so their order is the only key to each
        // value. Reordering them changes what an existing state means.
        JsonObject state = new()
        {
            ["name"] = template.Name,
            ["type"] = template.GetPanelScheduleType().ToString(),
            ["configuration"] = data.PanelConfiguration.ToString(),
            ["scheduleType"] = data.ScheduleType.ToString(),
            ["phaseLoadType"] = data.PhaseLoadType.ToString(),
            ["slots"] = data.NumberOfSlots,
            ["borderAroundSchedule"] = data.BorderAroundSchedule.Value,
            ["borderAroundSections"] = data.BorderAroundSections.Value,
            ["flags"] = new JsonArray(
                data.IsUnusedPhaseHidden,
                data.IsAutoShadingForLoadDisplay,
                data.PhasesAsCurrents,
                data.ShowSlotFromDeviceInsteadOfTemplate,
                data.ShowMultipleRowsForMultiphaseCircuits,
                data.ShowCircuitNumberOnOneRowForMultiphaseCircuits,
                data.BodyShowsVerticalHeaders,
                data.SummaryShowsVerticalHeaders,
                data.SummaryShowsGroups,
                data.SummaryShowsOnlyConnectedLoads,
                data.IsHeaderSectionHidden,
                data.IsSummarySectionHidden,
                data.IsFooterSectionHidden),
            ["sections"] = new JsonArray(
                Sections.Select(section => SectionState(data.GetSectionData(section))).ToArray()),
        };

        // Load classification ids travel beside the JSON, not inside it.
        return new PanelScheduleTemplateReading(
            [.. data.GetLoadClassifications().Select(id => id.Value)],
            state.ToJsonString());
    }

    private static JsonNode? SectionState(TableSectionData section)
    {
        // A null entry still fills its slot, so "sections" always keeps three entries aligned with
        // Sections.
        if (section is null)
        {
            return null;
        }

        JsonArray cells = [];
        // Cells are row-major and each is [type, text, param id]. With first row and column 0 and
        // three columns, cells[4] is row 1, column 1.
        for (int row = section.FirstRowNumber; row <= section.LastRowNumber; row++)
        {
            for (int column = section.FirstColumnNumber; column <= section.LastColumnNumber; column++)
            {
                cells.Add(new JsonArray(
                    section.GetCellType(row, column).ToString(),
                    section.GetCellText(row, column),
                    section.GetCellParamId(row, column).Value));
            }
        }

        return new JsonObject
        {
            ["rows"] = section.NumberOfRows,
            ["columns"] = section.NumberOfColumns,
            ["widths"] = new JsonArray(
                Numbers(section.FirstColumnNumber, section.LastColumnNumber)
                    .Select(column => Size(() => section.GetColumnWidth(column)))
                    .ToArray()),
            ["heights"] = new JsonArray(
                Numbers(section.FirstRowNumber, section.LastRowNumber)
                    .Select(row => Size(() => section.GetRowHeight(row)))
                    .ToArray()),
            ["cells"] = cells,
        };
    }

    /// <summary>
    /// Enumerable.Range throws on a negative count, so an empty span yields nothing. For example,
    /// 2..4 yields 2, 3, 4.
    /// </summary>
    private static IEnumerable<int> Numbers(int first, int last) =>
        first <= last ? Enumerable.Range(first, last - first + 1) : [];

    /// <summary>
    /// A size Revit refuses with an ArgumentException reads as null.
    /// </summary>
    private static JsonNode? Size(Func<double> read)
    {
        // Only Revit's ArgumentException is absorbed; any other exception propagates out of Read.
        try
        {
            return JsonValue.Create(read());
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return null;
        }
    }
}
