// Stand-in for Revit's API (Autodesk.Revit.DB): a posted failure as a failure preprocessor sees it.
namespace Autodesk.Revit.DB;

public partial class FailureMessageAccessor
{
    internal FailureMessageAccessor(FailureMessage message) => Message = message;

    internal FailureMessage Message { get; }

    public FailureDefinitionId GetFailureDefinitionId() => Message.FailureDefinitionId;
    public FailureSeverity GetSeverity() => Message.Severity;
    public string GetDescriptionText() => Message.Description;
    public ICollection<ElementId> GetFailingElementIds() => Message.Failing.ToList();
    public ICollection<ElementId> GetAdditionalElementIds() => new List<ElementId>();
    /// <summary>
    /// Resolvable here means an error with failing elements, not Revit's defined resolutions.
    /// </summary>
    public bool HasResolutions() => Message.Severity == FailureSeverity.Error && Message.Failing.Count > 0;
    public string GetDefaultResolutionCaption() => HasResolutions() ? "Delete Element(s)" : string.Empty;
    public bool IsValidObject => true;
}
