/*
 * Runs the level provisioner on new metric projects, each pass inside a ForwardOperation that Keep
 * commits, and finds levels again by their elevation. The first test provisions two stories, sees
 * only the upper one created, then deletes it by name while the level at 0 m stays. The second
 * gives a story a name that an existing level at another height already holds. Through a recording
 * sink, it checks that the new level gets a different name and that the name finding is still
 * reported.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// The design's stories provisioned as levels in a stand-in document, and a story the design
/// removes taking its level with it.
/// </summary>
public sealed class LevelsTests
{
    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;

    private static LevelSpec Story(string name, double elevation) =>
        new(RevitName.FromDsl(name), elevation, IsBuildingStory: true, DslName: name, Uid: "uid-" + name);

    /// <summary>
    /// Revit stores elevations in feet, so metres are divided by 0.3048 (3.2 m is about 10.4987 ft)
    /// and matched within 1e-6 ft. SingleOrDefault gives null when no level is at that height and
    /// throws when two are.
    /// </summary>
    private static Level? LevelAt(Document document, double meters) =>
        new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
            .SingleOrDefault(level => Math.Abs(level.Elevation - meters / 0.3048) < 1e-6);

    [Fact]
    public void Stories_become_levels_and_a_removed_story_deletes_its_level()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        var provisioner = new RevitLevelProvisioner(Log);
        IReadOnlyList<LevelSpec> design = [Story("Ground", 0), Story("First", 3.2)];

        int created;
        using (var operation = new ForwardOperation(document))
        {
            created = provisioner.EnsureLevels(document, design);
            // The new project already has a level at 0 m, which the Ground story matches, so only
            // First counts as created. That existing level's id goes in Keep's second list, the
            // list the wall update test uses for changed elements.
            operation.Keep(document, [LevelAt(document, 3.2)!.Id.Value],
                [LevelAt(document, 0)!.Id.Value]);
        }

        Assert.Equal(1, created);
        Assert.Equal("First", LevelAt(document, 3.2)!.Name);
        long first = LevelAt(document, 3.2)!.Id.Value;

        int deleted;
        using (var operation = new ForwardOperation(document))
        {
            // First is named in the set and absent from the stories still passed in, so it is the
            // one level deleted, and its id reaches Keep as deleted.
            deleted = provisioner.DeleteOwnedLevelsAbsentFromDsl(
                document, [design[0]], [], new HashSet<string> { "First" });
            operation.Keep(document, [], deleted: [first]);
        }

        Assert.Equal(1, deleted);
        Assert.Null(document.GetElement(new ElementId(first)));
        Assert.NotNull(LevelAt(document, 0));
    }

    /// <summary>The findings a pass raises and clears, in order.</summary>
    private sealed class Findings : IInapplicableIntentSink
    {
        public List<string> Events { get; } = [];
        /// <summary>
        /// Each report and clean is appended as it arrives, so the list keeps their order and a
        /// later clean would follow an earlier report.
        /// </summary>
        public void Report(InapplicableIntent finding) => Events.Add("report " + finding.Key);
        public void ReportClean(string element, string field) => Events.Add($"clean {element}.{field}");
    }

    [Fact]
    public void A_story_whose_name_a_persons_level_holds_at_another_height_gets_a_derived_level_and_its_finding_stands()
    {
        var document = new Application().NewProjectDocument(UnitSystem.Metric);
        using (var transaction = new Transaction(document, "Level"))
        {
            transaction.Start();
            // Level.Create takes feet, so 5 m is passed as 5 / 0.3048, giving this level the name
            // First at a height the story does not use.
            Level.Create(document, 5 / 0.3048).Name = "First";
            transaction.Commit();
        }
        var findings = new Findings();

        using (var operation = new ForwardOperation(document))
        {
            new RevitLevelProvisioner(Log).EnsureLevels(document, [Story("First", 3.2)], findings);
            operation.Keep(document, [LevelAt(document, 3.2)!.Id.Value]);
        }

        Assert.NotEqual("First", LevelAt(document, 3.2)!.Name);
        // Last picks the latest event for First.name; a report there means no later clean withdrew
        // the name finding.
        Assert.Equal("report First.name", findings.Events.Last(e => e.EndsWith(" First.name", StringComparison.Ordinal)));
    }
}
