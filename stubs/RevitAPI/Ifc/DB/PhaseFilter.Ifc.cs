// Stand-in for Revit's API (Autodesk.Revit.DB): how a phase filter presents each phase status.
namespace Autodesk.Revit.DB;

public partial class PhaseFilter
{
    /// <summary>The presentation set for the status; Revit's default shows every status by category.</summary>
    public PhaseStatusPresentation GetPhaseStatusPresentation(ElementOnPhaseStatus status)
        => Get<PhaseStatusPresentation?>("Presentation:" + status) ?? PhaseStatusPresentation.ShowByCategory;
}
