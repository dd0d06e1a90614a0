using Autodesk.Revit.DB;
using RevitAddin.Core;
using System.Text.Json;

namespace RevitAddin;

/// <summary>Reads the authored state of the views in a saved model as canonical JSON.</summary>
/// <remarks>
/// A schedule stores its filters, headers, grand totals and sort groups among its
/// <see cref="ScheduleDefinition"/> properties rather than its parameters, so those are read beside the
/// schedule's authored parameters and metadata.
/// </remarks>
internal static class RevitScheduleState
{
    /// How often every view of a model has been listed.
    internal static long ListingCensusCount { get; private set; }

    /// One pass over every view the model holds; a view that will not read is left out.
    internal static IReadOnlyDictionary<long, string> ReadEveryListingView(Document document)
    {
        // Counts calls, not views, and increases even when no view reads.
        ListingCensusCount++;
        var named = new Dictionary<long, string>();
        // Every view class is listed. Read keeps only schedules, legends and sections, and a
        // schedule template is read too, since the schedule case comes before the template test.
        foreach (var view in new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>())
        {
            var state = TryRead(view);
            // A view missing from the result either has no authored surface or failed to read; the
            // two are not told apart.
            if (state is not null) named.Add(view.Id.Value, state);
        }

        return named;
    }

    /// The canonical JSON of a view's authored surface, or null where the view has none; equal states
    /// serialize equal, so an unchanged view never reappears as an edit.
    internal static string? Read(View view) => view switch
    {
        ViewSchedule schedule => Read(schedule),
        // Legends and sections are read as their name, parameters and metadata.
        { IsTemplate: false, ViewType: ViewType.Legend or ViewType.Section } =>
            JsonSerializer.Serialize(new
            {
                view.Name,
                Parameters = AuthoredParameters(view),
                Metadata = RevitNativeMetadataState.ReadStorage(view, new HashSet<Guid>(), false),
            }),
        _ => null,
    };

    /// <summary>
    /// Member order in the anonymous object fixes the JSON key order, so equal definitions give
    /// equal text.
    /// </summary>
    private static string Read(ViewSchedule schedule)
    {
        var definition = schedule.Definition;
        return JsonSerializer.Serialize(new
        {
            schedule.Name,
            Parameters = AuthoredParameters(schedule),
            Metadata = RevitNativeMetadataState.ReadStorage(schedule, new HashSet<Guid>(), false),
            Category = definition.CategoryId.Value,
            definition.IsItemized,
            definition.ShowGrandTotal,
            definition.ShowHeaders,
            definition.ShowTitle,
            // The fields in their column order.
            Fields = definition.GetFieldOrder().Select(definition.GetField)
                .Select(FieldState).ToArray(),
            Filters = definition.GetFilters().Select(filter => new
            {
                Field = filter.FieldId.IntegerValue,
                Type = filter.FilterType.ToString(),
                Value = FilterValue(filter),
            }).ToArray(),
            SortGroups = definition.GetSortGroupFields().Select(sort => new
            {
                Field = sort.FieldId.IntegerValue,
                Order = sort.SortOrder.ToString(),
                Header = sort.ShowHeader,
                Footer = sort.ShowFooter,
                BlankLine = sort.ShowBlankLine,
            }).ToArray(),
        });
    }

    // Every parameter on a view that holds authored state, ordered by its id.
    private static object[] AuthoredParameters(View view) =>
        view.Parameters.Cast<Parameter>().OrderBy(parameter => parameter.Id.Value)
            .Where(RevitNativePreservation.HoldsAuthoredState)
            .Select(parameter => RevitNativePreservation.ParameterState(parameter, false)).ToArray();

    // A view that cannot be read has no state rather than one invented from the exception.
    private static string? TryRead(View view)
    {
        // Any exception yields null, and the listing then omits the view.
        try { return Read(view); }
        catch (Exception) { return null; }
    }

    // The filter value union is not a property: only the active member is read, and reading a member this
    // filter does not hold throws.
    private static object? FilterValue(ScheduleFilter filter) =>
        filter switch
        {
            { IsStringValue: true } => filter.GetStringValue(),
            { IsDoubleValue: true } => filter.GetDoubleValue(),
            { IsIntegerValue: true } => filter.GetIntegerValue(),
            { IsElementIdValue: true } => filter.GetElementIdValue().Value,
            _ => null,
        };

    /// <summary>
    /// ParameterId.Value serializes under the key "Value". Column width is included, so resizing a
    /// column counts as an edit.
    /// </summary>
    private static object FieldState(ScheduleField field) => new
    {
        field.ParameterId.Value,
        FieldType = field.FieldType.ToString(),
        Name = field.GetName(),
        field.ColumnHeading,
        field.IsHidden,
        field.GridColumnWidth,
        Alignment = field.HorizontalAlignment.ToString(),
        Display = field.DisplayType.ToString(),
    };
}
