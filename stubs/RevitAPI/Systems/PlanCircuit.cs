// Stand-in for Revit's API (Autodesk.Revit.DB): a closed circuit of a level's plan topology, with a
// point inside it.
namespace Autodesk.Revit.DB;

public partial class PlanCircuit
{
    private readonly UV? _pointInside;

    internal PlanCircuit(UV? pointInside) => _pointInside = pointInside;

    /// <summary>A point inside the circuit; throws when the circuit encloses no area.</summary>
    public UV GetPointInside() => _pointInside
        ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The circuit encloses no area.");
}
