// Stand-in for Revit's API (Autodesk.Revit.DB.Electrical): a panel schedule template's table: layout, display flags and sections.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Electrical;

public partial class PanelScheduleData
{
    private readonly Dictionary<SectionType, TableSectionData> _sections = new();
    private readonly List<ElementId> _loadClassifications = new();

    /// <summary>Revit's default table: a header, one body row per slot (circuit, description, load), a summary and a footer.</summary>
    internal PanelScheduleData(PanelScheduleType scheduleType)
    {
        ScheduleType = scheduleType;
        _sections[SectionType.Header] = new TableSectionData(2, 3);
        _sections[SectionType.Body] = new TableSectionData(NumberOfSlots, 3);
        _sections[SectionType.Summary] = new TableSectionData(1, 3);
        _sections[SectionType.Footer] = new TableSectionData(1, 3);
    }

    public PanelScheduleType ScheduleType { get; }
    public PanelConfiguration PanelConfiguration { get; set; } = PanelConfiguration.TwoColumnsCircuitsAcross;
    public PanelSchedulePhaseLoadType PhaseLoadType { get; set; } = PanelSchedulePhaseLoadType.PerPhase;
    public int NumberOfSlots { get; set; } = 42;
    public ElementId BorderAroundSchedule { get; set; } = ElementId.InvalidElementId;
    public ElementId BorderAroundSections { get; set; } = ElementId.InvalidElementId;
    public bool IsUnusedPhaseHidden { get; set; }
    public bool IsAutoShadingForLoadDisplay { get; set; }
    public bool PhasesAsCurrents { get; set; }
    public bool ShowSlotFromDeviceInsteadOfTemplate { get; set; }
    public bool ShowMultipleRowsForMultiphaseCircuits { get; set; }
    public bool ShowCircuitNumberOnOneRowForMultiphaseCircuits { get; set; }
    public bool BodyShowsVerticalHeaders { get; set; }
    public bool SummaryShowsVerticalHeaders { get; set; }
    public bool SummaryShowsGroups { get; set; }
    public bool SummaryShowsOnlyConnectedLoads { get; set; }
    public bool IsHeaderSectionHidden { get; set; }
    public bool IsSummarySectionHidden { get; set; }
    public bool IsFooterSectionHidden { get; set; }

    /// <summary>The section, or null for one the table does not have.</summary>
    public TableSectionData? GetSectionData(SectionType sectionType) => _sections.GetValueOrDefault(sectionType);

    public IList<ElementId> GetLoadClassifications() => _loadClassifications.ToList();
}
