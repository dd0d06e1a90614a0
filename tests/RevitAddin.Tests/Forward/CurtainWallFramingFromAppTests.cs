/*
 * Builds curtain walls through the running payload and inspects the result. The first test reads
 * the mullion type held in each slot parameter of the built wall type, in CurtainMullionSlots.All
 * order. The second test moves a wall that has two panel facets. It checks that the wall keeps its
 * element id while every facet DirectShape is replaced by a new one. Both tests also check the log
 * for the absence of refusal messages.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Tests.Payload;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// Through the running payload: a curtain wall's mullion slots as the design states them, on the type it builds; a
/// curtain wall with panel facets moved by the next design.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class CurtainWallFramingFromAppTests : AppWithServiceTests
{
    /// <summary>
    /// The design states every interior and border slot: a named rectangular type inside, another on
    /// the vertical borders, none on the horizontal ones; each is written on the curtain type the wall
    /// is built with (the named ones copied from the template's rectangular mullion), none refused.
    /// </summary>
    [Fact]
    public void A_curtain_walls_interior_and_border_mullions_are_written_on_the_type_it_builds()
    {
        var document = Attached();
        const string NoMullion = """{"kind":"none"}""";
        // Inner and Border are rectangular mullion profiles given in meters; NoMullion leaves a
        // slot empty.
        const string Inner = """{"kind":"mullion","name":"Inner 50x100","profile":{"kind":"rectangular","width":0.05,"depth":0.1}}""";
        const string Border = """{"kind":"mullion","name":"Border 80x120","profile":{"kind":"rectangular","width":0.08,"depth":0.12}}""";
        var design = new ModelSnapshot
        {
            ProjectId = "project-1", BaseHash = "h1",
            Entities =
            [
                Entity("Level", "Level 1", L0),
                Entity("CurtainWallInstance", "cw1", ("""{"name":"cw1","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":0},"end":{"x":6,"y":0}},"family_type":{"name":"Glazed","u_layout":"fixed_distance","u_value":1.5"""
                    + ""","vertical_interior_mullion":@I,"vertical_border_1_mullion":@B,"vertical_border_2_mullion":@B,"horizontal_interior_mullion":@I,"horizontal_border_1_mullion":@M,"horizontal_border_2_mullion":@M}}""").Replace("@L", L0).Replace("@M", NoMullion).Replace("@I", Inner).Replace("@B", Border)),
            ],
        };

        // The wait covers only the binding; the assertions below read the wall type the creator
        // has already written.
        Apply(document, design, () => App.Coordinator!.TryGetBoundElementId("cw1") is not null);

        var wall = (Wall)document.GetElement(new ElementId(App.Coordinator!.TryGetBoundElementId("cw1")!.Value))!;
        Assert.StartsWith("Glazed", wall.WallType.Name);
        // Held follows each slot's parameter to its element id and returns the MullionType's name,
        // or null when the id resolves to no MullionType.
        string? Held(MullionSlot slot) => (document.GetElement(wall.WallType.get_Parameter(RevitMullionTypes.SlotParameters[slot])!.AsElementId()) as MullionType)?.Name;
        // The order is vertical interior, the two vertical borders, horizontal interior and the
        // two horizontal borders, matching what the design put in each slot.
        Assert.Equal(["Inner 50x100", "Border 80x120", "Border 80x120", "Inner 50x100", null, null], CurtainMullionSlots.All.Select(Held));
        // A refused slot would log its field name ending in _mullion together with "not built".
        Assert.DoesNotContain(_session.LogLines.Lines, line => line.Contains("_mullion\" not built"));
    }

    /// <summary>
    /// The wall and its line share the given y; the two facets cover x from 0 to 3 and from 3 to 6
    /// along the 6 m line.
    /// </summary>
    private static ModelSnapshot Design(string hash, double y) => new()
    {
        ProjectId = "project-1", BaseHash = hash,
        Entities =
        [
            Entity("Level", "Level 1", L0),
            Entity("CurtainWallInstance", "cw", """{"name":"cw","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":@y},"end":{"x":6,"y":@y}},"family_type":{"name":"Glazed"},"panel_facets":[@F0,@F1]}"""
                .Replace("@L", L0).Replace("@y", $"{y}").Replace("@F0", Facet(0, 3)).Replace("@F1", Facet(3, 6))),
        ],
    };

    private static string Facet(double from, double to) =>
        """{"boundary":{"vertices":[{"x":@a,"y":0},{"x":@b,"y":0},{"x":@b,"y":3},{"x":@a,"y":3}]},"thickness":{"value":0.05}}"""
            .Replace("@a", $"{from}").Replace("@b", $"{to}");

    /// <summary>
    /// Only DirectShapes carrying the facet ApplicationId are counted, so other direct shapes in
    /// the document do not affect the totals.
    /// </summary>
    private static List<long> Facets(Document document) => [.. new FilteredElementCollector(document).OfClass(typeof(DirectShape))
        .Cast<DirectShape>().Where(shape => shape.ApplicationId == CurtainPanelFacetGeometry.DirectShapeApplicationId).Select(shape => shape.Id.Value)];

    /// <summary>
    /// Reads the start point's y in feet and multiplies by 0.3048 to get meters.
    /// </summary>
    private static double LineY(Document document, long id) =>
        ((LocationCurve)document.GetElement(new ElementId(id))!.Location).Curve.GetEndPoint(0).Y * 0.3048;

    [Fact]
    public void A_moved_curtain_wall_is_written_in_place_with_new_facets()
    {
        var document = Attached();
        // The wait covers both the binding and both facets, so before is complete when it is
        // taken.
        Apply(document, Design("h1", 0), () => App.Coordinator!.TryGetBoundElementId("cw") is not null && Facets(document).Count == 2);
        var wall = App.Coordinator!.TryGetBoundElementId("cw")!.Value;
        var before = Facets(document);

        // Waits until nothing is pending and the wall's start y is 0.5 m.
        Apply(Design("h2", 0.5), () => App.Coordinator!.PendingCount() == 0 && Math.Abs(LineY(document, wall) - 0.5) < 1e-6);

        // The bound id is unchanged, so the wall was moved in place.
        Assert.Equal(wall, App.Coordinator!.TryGetBoundElementId("cw"));
        Assert.Equal(2, Facets(document).Count);
        // There are still two facets and none of their ids are in before, so all the facets were
        // rebuilt rather than moved.
        Assert.Empty(Facets(document).Intersect(before));
        // A refusal by the native writer would appear in the log with this text.
        Assert.DoesNotContain(_session.LogLines.Lines, line => line.Contains("Native writer refused"));
    }
}
