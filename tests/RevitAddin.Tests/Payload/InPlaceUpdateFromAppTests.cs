using System.Text.Json;
using Autodesk.Revit.DB;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Payload;

/// <summary>
/// In place: the fields the update plan decides for a built element are the ones its in-place
/// writer writes, so a ceiling the next design lowers, then reshapes, keeps its id and takes its new
/// height offset and boundary.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class InPlaceUpdateFromAppTests : AppWithServiceTests
{
    private static ModelSnapshot Design(string hash, double offset, double width = 8) => new()
    {
        ProjectId = "project-1",
        BaseHash = hash,
        Entities =
        [
            new WireEntity { Type = "Level", Name = "Level 1", Data = JsonDocument.Parse(L0).RootElement.Clone() },
            new WireEntity { Type = "CeilingInstance", Name = "c1", Data = JsonDocument.Parse(
                """{"name":"c1","level":@L,"boundary":{"vertices":[{"x":0,"y":0},{"x":@W,"y":0},{"x":@W,"y":6},{"x":0,"y":6}]},"height_offset":{"value":@H},"family_type":{"name":"Ceiling 20","thickness":{"value":0.02}}}"""
                    .Replace("@L", L0).Replace("@H", $"{offset}").Replace("@W", $"{width}")).RootElement.Clone() },
        ],
    };

    [Fact]
    public void A_ceiling_the_next_design_lowers_and_reshapes_is_written_in_place()
    {
        var document = Attached();
        Ceiling? Bound() => App.Coordinator!.TryGetBoundElementId("c1") is long id ? document.GetElement(new ElementId(id)) as Ceiling : null;
        Apply(document, Design("h1", 2.7), () => App.Coordinator!.PendingCount() == 0 && Bound() is not null);
        var built = Bound()!.Id;

        Apply(document, Design("h2", 2.4), () => App.Coordinator!.PendingCount() == 0
            && Bound()?.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)!.AsDouble() is { } offset
            && Math.Abs(offset - 2.4 / 0.3048) < 1e-6);
        // The next design moves the boundary's far edge out: the same ceiling's sketch is reshaped.
        Apply(document, Design("h3", 2.4, width: 10), () => App.Coordinator!.PendingCount() == 0
            && Math.Abs(Bound()!.get_BoundingBox(null).Max.X - 10 / 0.3048) < 1e-6);

        Assert.Equal(built, Bound()!.Id);
    }
}
