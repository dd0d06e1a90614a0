using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitAddin;

/// <summary>
/// Everything a step moves, together with the parts that follow a moved
/// element: the curves and references of a moved sketch, the dependents of a
/// moved railing, and the grid lines, mullions and panels of a moved curtain
/// wall.
/// </summary>
internal sealed class MovedInStep
{
    private readonly Dictionary<long, Sketch> _sketchOfPart = new();

    private readonly HashSet<long> _curtainParts = new();

    private readonly HashSet<long> _railingParts = new();

    internal MovedInStep(Document document, IReadOnlySet<long> ids)
    {
        Ids = ids;
        // An id with no element in the document resolves to null, and OfType drops it, so it adds
        // no parts.
        foreach (var element in ids.Select(id => document.GetElement(new ElementId(id))).OfType<Element>())
        {
            // Once any moved element is a grid, this stays true for the rest of the loop.
            HasGrid |= element is Grid;
            if (element is Railing railing)
            {
                // A null filter asks for every dependent of the railing, not a filtered subset.
                _railingParts.UnionWith(
                    railing.GetDependentElements(null).Select(part => part.Value));
            }
            if (element is Wall { CurtainGrid: { } grid })
            {
                // Exactly the grid's own parts: its lines, mullions and panels.
                _curtainParts.UnionWith(
                    grid.GetUGridLineIds().Concat(grid.GetVGridLineIds())
                        .Concat(grid.GetMullionIds()).Concat(grid.GetPanelIds())
                        .Select(part => part.Value));
            }
            // A moved sketch accompanies its owner, and a part of a moved sketch
            // follows the owner's move indirectly: moving the sketch on the same
            // step would double the movement, and its part would land
            // inconsistent with the owner.
            var sketch = element as Sketch;
            if (sketch == null)
            {
                // Types without a sketch of their own give InvalidElementId, which is skipped
                // rather than looked up.
                var own = OwnSketchId(element);
                sketch = own != ElementId.InvalidElementId
                    ? document.GetElement(own) as Sketch
                    : null;
            }
            if (sketch != null)
            {
                foreach (var part in sketch.GetAllElements())
                {
                    // A part found in more than one sketch keeps the first sketch, in the order
                    // the ids enumerate. Later sketches leave the mapping unchanged.
                    _sketchOfPart.TryAdd(part.Value, sketch);
                }
            }
        }
    }

    private static ElementId OwnSketchId(Element element) => element switch
    {
        Wall wall => wall.SketchId,
        Floor floor => floor.SketchId,
        Ceiling ceiling => ceiling.SketchId,
        Toposolid toposolid => toposolid.SketchId,
        _ => ElementId.InvalidElementId,
    };

    internal IReadOnlySet<long> Ids { get; }

    internal bool HasGrid { get; }

    /// <summary>
    /// The sketch of a boundary or path part, or the sketch itself when an id is
    /// one: a move of the sketch carries its curves and references along, so
    /// re-placing one alone would move it a second time against its owner.
    /// </summary>
    internal Sketch? SketchOf(Element part) =>
        part as Sketch ?? _sketchOfPart.GetValueOrDefault(part.Id.Value);

    internal bool IsPartOfAMovingRailing(Element part) =>
        _railingParts.Contains(part.Id.Value);

    /// <summary>
    /// True when an element is a part of a curtain wall the step moves: one of
    /// its grid lines, mullions or panels.
    /// </summary>
    internal bool MovesTheCurtainOf(Element part) =>
        _curtainParts.Contains(part.Id.Value);

    /// <summary>
    /// True when a sketch, or a curve or dimension of one, belongs to a sketch
    /// whose owner is among the given owners.
    /// </summary>
    internal bool IsSketchPartOfAMovingOwner(Element element, IReadOnlySet<long> owners) =>
        element is Sketch or CurveElement or Dimension
        && SketchOf(element) is { } sketch
        && sketch.OwnerId != element.Id
        && owners.Contains(sketch.OwnerId.Value);
}
