// Stand-in for Revit's API (Autodesk.Revit.DB): a schedule field's column width, alignment and totals display.
namespace Autodesk.Revit.DB;

public partial class ScheduleField
{
    /// <summary>The column width in feet (Revit's default column is one inch).</summary>
    public double GridColumnWidth { get; set; } = 1.0 / 12.0;
    public ScheduleHorizontalAlignment HorizontalAlignment { get; set; } = ScheduleHorizontalAlignment.Left;
    public ScheduleFieldDisplayType DisplayType { get; set; } = ScheduleFieldDisplayType.Standard;
}
