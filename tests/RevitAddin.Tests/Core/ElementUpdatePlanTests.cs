using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Core;

/// <summary>
/// ElementUpdatePlan.Decide on a bound family instance: what the design changed since its last
/// write decides whether the instance is moved or retyped in place, or left as it stands.
/// </summary>
public class ElementUpdatePlanTests
{
    private static readonly LevelCandidate Ground = new("Level 1", 0, 1);

    private static CreateFamilyCommand Chair(double x, string type) =>
        new("chair-1", RevitName.FromDsl(type), x, 0, 0, 0, 0, Family: RevitName.FromDsl("Chair"));

    private static FamilyLive Standing(double x, string type) =>
        new(false, new PointPlacementLive(x, 0, 0, 0), ReverseFamilyKind.Other, Ground.Id, [Ground],
            new LiveSymbol(type, "Chair", null, null, null, false, false), DesignTypeInPlace: null);

    [Fact]
    public void Design_changes_since_the_last_write_decide_move_retype_or_nothing()
    {
        var written = Chair(0, "Oak");

        var moved = ElementUpdatePlan.Decide(Chair(2, "Oak"), UpdateContext.FromDesign(written), Standing(0, "Oak"));
        var retyped = ElementUpdatePlan.Decide(Chair(0, "Birch"), UpdateContext.FromDesign(written), Standing(0, "Oak"));
        var unchanged = ElementUpdatePlan.Decide(written, UpdateContext.FromDesign(written), Standing(0, "Oak"));

        Assert.Equal([ElementField.Position], Assert.IsType<UpdateInPlace>(moved).Fields);
        Assert.Equal([ElementField.Type], Assert.IsType<UpdateInPlace>(retyped).Fields);
        Assert.IsType<AlreadyCurrent>(unchanged);
    }
}
