// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a stair repeated over several levels: its
// standard stair, its member stairs and the levels each is placed on.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class MultistoryStairs : Element
{
    protected MultistoryStairs() { }

    public ElementId StandardStairsId => Get<ElementId>("StandardStairsId") ?? ElementId.InvalidElementId;

    /// <summary>The tread depth of the standard stair (feet).</summary>
    public double ActualTreadDepth => Document.GetElement(StandardStairsId) is Stairs stairs ? stairs.ActualTreadDepth : 0;

    public ISet<ElementId> GetAllStairsIds() => new HashSet<ElementId>(Get<ElementId[]>("StairsIds") ?? Array.Empty<ElementId>());

    public ISet<ElementId> GetAllConnectedLevels() => new HashSet<ElementId>(Get<ElementId[]>("LevelIds") ?? Array.Empty<ElementId>());

    /// <summary>The levels a member stair is placed on: its base level (and the levels its placement lists).</summary>
    public ISet<ElementId> GetStairsPlacementLevels(Stairs stairs)
    {
        if (!GetAllStairsIds().Contains(stairs.Id)) throw new Autodesk.Revit.Exceptions.ArgumentException("The stair is not a member of this group.");
        return new HashSet<ElementId>(Get<ElementId[]>("PlacementLevels:" + stairs.Id.Value) ?? new[] { stairs.LevelId });
    }
}
