// Stand-in for Revit's API (Autodesk.Revit.DB.Electrical): a panel schedule template's kind and its table.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Electrical;

public partial class PanelScheduleTemplate
{
    private PanelScheduleData? _table;

    public PanelScheduleType GetPanelScheduleType() => Get<PanelScheduleType?>("PanelScheduleType") ?? PanelScheduleType.Branch;

    /// <summary>The template's table (made on first read with Revit's default branch-panel layout).</summary>
    public PanelScheduleData GetTableData() => _table ??= new PanelScheduleData(GetPanelScheduleType());
}
