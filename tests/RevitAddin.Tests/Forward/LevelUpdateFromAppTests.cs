using System.Text.Json;
using Autodesk.Revit.DB;
using RevitAddin.Tests.Payload;
using LevelUpdateBudget = RevitAddin.Core.LevelUpdateBudget;
using LevelUpdateStatus = RevitAddin.Core.LevelUpdateStatus;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using WireEntity = RevitAddin.Core.Wire.WireEntity;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// Levels in place: a level the next design renames and raises keeps its element and takes the
/// new name and elevation, also where the raise takes it past the top of a person's cropped section.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class LevelUpdateFromAppTests : AppWithServiceTests
{
    private static Level? Named(Document document, string name) =>
        new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().SingleOrDefault(level => level.Name == name);

    private static WireEntity Level(string name, string json) =>
        new() { Type = "Level", Name = name, Data = JsonDocument.Parse(json).RootElement.Clone() };

    private static ModelSnapshot Design(string hash, string name, double elevation) => new()
    {
        ProjectId = "project-1",
        BaseHash = hash,
        Entities =
        [
            Level("Level 1", L0),
            Level(name, $$"""{"name":"{{name}}","elevation":{"value":{{elevation}}},"fennora_element_uid":"level-2"}"""),
        ],
    };

    [Fact]
    public void A_level_the_next_design_renames_and_raises_is_written_in_place_past_a_section_crop()
    {
        var document = Attached();
        Apply(document, Design("h1", "Level 2", 3.2), () => App.Coordinator!.PendingCount() == 0 && Named(document, "Level 2") is not null);
        var built = Named(document, "Level 2")!.Id;
        // A person's section, its crop 0 to 11 ft high: Level 2 at 3.2 m (10.5 ft) stands inside it, at 3.6 m above it.
        using (var transaction = new Transaction(document, "Section"))
        {
            transaction.Start();
            var type = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.Section);
            var upright = new Transform(Transform.Identity) { BasisY = XYZ.BasisZ, BasisZ = -XYZ.BasisY };
            ViewSection.CreateSection(document, type.Id, new BoundingBoxXYZ { Min = new XYZ(-50, 0, 0), Max = new XYZ(50, 11, 10), Transform = upright });
            transaction.Commit();
        }

        Apply(document, Design("h2", "Level 2b", 3.6), () => App.Coordinator!.PendingCount() == 0
            && Named(document, "Level 2b") is { } level && Math.Abs(level.Elevation - 3.6 / 0.3048) < 1e-6);

        Assert.Equal(built, Named(document, "Level 2b")!.Id);
    }

    [Fact]
    public void A_settled_drain_revives_parked_level_updates_once_and_the_revived_rollback_parks_them_again()
    {
        var budget = new LevelUpdateBudget();
        // Three rollbacks of the same work park it.
        Assert.Equal([false, false, true], Enumerable.Range(0, 3).Select(_ => budget.ShouldAttempt("k") && budget.RecordOutcome("k", LevelUpdateStatus.RolledBack)).ToArray());
        Assert.False(budget.ShouldAttempt("k"));

        Assert.True(budget.NoteDrainSettled());
        Assert.True(budget.ShouldAttempt("k"));
        Assert.True(budget.RecordOutcome("k", LevelUpdateStatus.RolledBack));
        Assert.False(budget.ShouldAttempt("k"));
        Assert.False(budget.NoteDrainSettled());
    }

    [Fact]
    public void A_level_whose_plan_a_person_cropped_is_not_raised_and_the_finding_names_the_persons_work()
    {
        var document = Attached();
        Apply(document, Design("h1", "Level 2", 3.2), () => App.Coordinator!.PendingCount() == 0 && Named(document, "Level 2") is not null);
        // A person turns on the crop of the plan Lanlafen AI made for Level 2: the plan is kept for their work.
        using (var transaction = new Transaction(document, "Crop view"))
        {
            transaction.Start();
            new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .First(plan => plan.ViewType == ViewType.FloorPlan && plan.GenLevel?.Name == "Level 2").CropBoxActive = true;
            transaction.Commit();
        }

        bool Held() => Events("inapplicable_intent").SelectMany(e => e["payload"]!["inapplicable_intents"]!.AsArray())
            .Any(item => (string?)item!["element"] == "Level 2" && ((string?)item["reason"])?.Contains("A person's work is in Lanlafen AI's plan") == true);
        Apply(document, Design("h2", "Level 2", 3.6), Held);

        Assert.Equal(3.2 / 0.3048, Named(document, "Level 2")!.Elevation, 6);
    }
}
