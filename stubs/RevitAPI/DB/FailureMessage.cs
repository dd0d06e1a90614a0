// Stand-in for Revit's API (Autodesk.Revit.DB): a failure posted to a document during a transaction.
namespace Autodesk.Revit.DB;

public partial class FailureMessage
{
    private readonly List<ElementId> _failing = new();

    /// <summary>
    /// Severity stays Warning and the description empty here; Revit takes both from the failure
    /// definition registered for the id.
    /// </summary>
    public FailureMessage(FailureDefinitionId id) => FailureDefinitionId = id;

    internal FailureMessage(FailureDefinitionId id, FailureSeverity severity, string description, IEnumerable<ElementId> failing)
    {
        FailureDefinitionId = id;
        Severity = severity;
        Description = description;
        _failing.AddRange(failing);
    }

    internal FailureDefinitionId FailureDefinitionId { get; }
    internal FailureSeverity Severity { get; set; } = FailureSeverity.Warning;
    internal string Description { get; set; } = string.Empty;
    internal IReadOnlyList<ElementId> Failing => _failing;

    public FailureMessage SetFailingElement(ElementId id) { _failing.Clear(); _failing.Add(id); return this; }
    public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _failing.Clear(); _failing.AddRange(ids); return this; }
    public FailureDefinitionId GetFailureDefinitionId() => FailureDefinitionId;
    public FailureSeverity GetSeverity() => Severity;
    public string GetDescriptionText() => Description;
    public ICollection<ElementId> GetFailingElements() => _failing.ToList();
}
