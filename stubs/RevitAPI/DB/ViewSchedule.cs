// Stand-in for Revit's API (Autodesk.Revit.DB): a schedule view and its definition (fields, filters,
// sorting), and schedules placed on sheets.
namespace Autodesk.Revit.DB;

public partial class ViewSchedule : View
{
    protected ViewSchedule() { }

    public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
    {
        var schedule = Make<ViewSchedule>(document, ElementId.InvalidElementId, ViewType.Schedule, $"{Category.GetCategory(document, categoryId)?.Name ?? "Multi-Category"} Schedule");
        schedule.Data["ScheduleCategory"] = categoryId;
        return schedule;
    }

    public ScheduleDefinition Definition => new(this);
}

public partial class ScheduleDefinition
{
    private readonly ViewSchedule _schedule;
    internal ScheduleDefinition(ViewSchedule schedule) => _schedule = schedule;

    public ElementId CategoryId => _schedule.Get<ElementId>("ScheduleCategory") ?? ElementId.InvalidElementId;
    public bool IsItemized { get => _schedule.Get<bool?>("IsItemized") ?? true; set => _schedule.Set("IsItemized", value); }
    public bool ShowGrandTotal { get => _schedule.Get<bool>("ShowGrandTotal"); set => _schedule.Set("ShowGrandTotal", value); }
    public bool ShowHeaders { get => _schedule.Get<bool?>("ShowHeaders") ?? true; set => _schedule.Set("ShowHeaders", value); }
    public bool ShowTitle { get => _schedule.Get<bool?>("ShowTitle") ?? true; set => _schedule.Set("ShowTitle", value); }

    private string[] FieldRows => _schedule.Get<string[]>("Fields") ?? Array.Empty<string>();

    /// <summary>Adds a field for a parameter (a built-in one by its negative id).</summary>
    public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId)
    {
        string name = parameterId.Value < 0 ? ParameterNames.Of((BuiltInParameter)parameterId.Value) : _schedule.Document.GetElement(parameterId)?.Name ?? parameterId.ToString();
        _schedule.Set("Fields", FieldRows.Append($"{(int)fieldType}|{parameterId.Value}|{name}|0").ToArray());
        return GetField(new ScheduleFieldId(FieldRows.Length - 1));
    }

    public IList<ScheduleFieldId> GetFieldOrder() => Enumerable.Range(0, FieldRows.Length).Select(i => new ScheduleFieldId(i)).ToList();

    public ScheduleField GetField(ScheduleFieldId fieldId)
    {
        string[] parts = FieldRows[fieldId.IntegerValue].Split('|');
        return new ScheduleField(fieldId, (ScheduleFieldType)int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
            new ElementId(long.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)), parts[2], parts[3] == "1");
    }

    public int GetFieldCount() => FieldRows.Length;
    /// <summary>
    /// This stub always returns an empty list, whatever the schedule holds; Revit returns the
    /// filters set on the schedule.
    /// </summary>
    public IList<ScheduleFilter> GetFilters() => new List<ScheduleFilter>();
    /// <summary>
    /// This stub always returns an empty list; Revit returns the schedule's sorting and grouping
    /// fields.
    /// </summary>
    public IList<ScheduleSortGroupField> GetSortGroupFields() => new List<ScheduleSortGroupField>();
}

public partial class ScheduleFieldId
{
    public ScheduleFieldId(int id) => IntegerValue = id;
    public int IntegerValue { get; }
}

public partial class ScheduleField
{
    internal ScheduleField(ScheduleFieldId id, ScheduleFieldType type, ElementId parameterId, string name, bool hidden)
    {
        FieldId = id;
        FieldType = type;
        ParameterId = parameterId;
        _name = name;
        IsHidden = hidden;
        ColumnHeading = name;
    }

    private readonly string _name;
    public ScheduleFieldId FieldId { get; }
    public ScheduleFieldType FieldType { get; }
    public ElementId ParameterId { get; }
    /// <summary>
    /// Setting ColumnHeading or IsHidden here changes only this object, since GetField rebuilds
    /// each field from its stored row; in Revit these setters change the schedule itself.
    /// </summary>
    public string ColumnHeading { get; set; }
    public bool IsHidden { get; set; }
    public string GetName() => _name;
}

public partial class ScheduleFilter
{
    public ScheduleFieldId FieldId { get; } = new(0);
    public ScheduleFilterType FilterType { get; } = ScheduleFilterType.Equal;
    public bool IsStringValue => false;
    public bool IsDoubleValue => false;
    public bool IsIntegerValue => false;
    public bool IsElementIdValue => false;
    public string GetStringValue() => string.Empty;
    public double GetDoubleValue() => 0;
    public int GetIntegerValue() => 0;
    public ElementId GetElementIdValue() => ElementId.InvalidElementId;
}

public partial class ScheduleSortGroupField
{
    public ScheduleFieldId FieldId { get; } = new(0);
    public ScheduleSortOrder SortOrder { get; set; } = ScheduleSortOrder.Ascending;
    public bool ShowHeader { get; set; }
    public bool ShowFooter { get; set; }
    public bool ShowBlankLine { get; set; }
}

public partial class ScheduleSheetInstance : Element
{
    protected ScheduleSheetInstance() { }

    public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
    {
        if (document.GetElement(viewSheetId) is not ViewSheet) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a sheet.");
        if (document.GetElement(scheduleId) is not ViewSchedule) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a schedule.");
        var instance = document.AddElement(new ScheduleSheetInstance(), BuiltInCategory.OST_Viewers);
        instance.Data["Name"] = document.GetElement(scheduleId)!.Name;
        instance.Data["OwnerViewId"] = viewSheetId;
        instance.Data["ScheduleId"] = scheduleId;
        instance.Data["Point"] = origin;
        return instance;
    }

    public ElementId ScheduleId => Get<ElementId>("ScheduleId") ?? ElementId.InvalidElementId;
    public XYZ Point { get => Get<XYZ>("Point") ?? XYZ.Zero; set => Set("Point", value); }
    internal override bool DependsOn(ElementId id) => id == ScheduleId || id == OwnerViewId;
}
