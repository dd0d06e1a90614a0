// Stand-in for Revit's API (Autodesk.Revit.UI.Selection): interactive picks. The host stand-in has no mouse: the
// picks the user would make are queued beforehand (QueuePick); a pick with nothing queued is the user pressing
// Escape, which Revit reports as OperationCanceledException.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public partial class Selection
{
    private readonly Queue<object> _pendingPicks = new();

    public bool IsValidObject => true;

    /// <summary>Queues the element the user will pick next.</summary>
    public void QueuePick(ElementId elementId) => _pendingPicks.Enqueue(elementId);

    /// <summary>Queues the point the user will pick next.</summary>
    public void QueuePick(XYZ point) => _pendingPicks.Enqueue(point);

    public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
    {
        while (_pendingPicks.Count > 0)
        {
            if (_pendingPicks.Dequeue() is not ElementId id) continue;
            var element = _document.GetElement(id);
            if (element != null && (selectionFilter == null || selectionFilter.AllowElement(element)))
                return new Reference(element);
        }
        throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }

    public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt)
    {
        if (_pendingPicks.Count > 0 && _pendingPicks.Peek() is XYZ point)
        {
            _pendingPicks.Dequeue();
            return point;
        }
        throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }
}
