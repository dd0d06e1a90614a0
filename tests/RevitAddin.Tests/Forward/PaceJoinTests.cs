using System.Diagnostics;
using Autodesk.Revit.UI;
using RevitAddin.Tests.Payload;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// The ribbon's Pace as App joins it: the retry of a raise Revit refused waits the chosen pace's
/// continuation gap (Slow: 250 ms).
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class PaceJoinTests : AppWithServiceTests
{
    private const string Applier = "Lanlafen AI DSL forward apply";
    private static readonly TimeSpan SlowGap = TimeSpan.FromMilliseconds(250);
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    // The ribbon's pace is saved where App reads it at Start: a folder of this test's, set before App starts.
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly DirectoryInfo _home = ConfigHome(Directory.CreateTempSubdirectory("pace-"));

    private static DirectoryInfo ConfigHome(DirectoryInfo home)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home.FullName);
        return home;
    }

    public override void Dispose()
    {
        base.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        _home.Delete(recursive: true);
    }

    /// <summary>Idles Revit until <paramref name="done"/>, answering when each forward pass ran.</summary>
    private List<TimeSpan> IdleUntil(Func<bool> done)
    {
        var passes = new List<TimeSpan>();
        for (var turn = 0; turn < 600 && !done(); turn++)
        {
            var at = _clock.Elapsed;
            if (ExternalEvent.RunPending(_session.Ui, (name, ex) => throw new Xunit.Sdk.XunitException($"{name}: {ex}")).Contains(Applier))
                passes.Add(at);
            Thread.Sleep(10);
        }
        Assert.True(done(), string.Join("\n", _session.LogLines.Lines.TakeLast(40)));
        return passes;
    }

    [Fact]
    public void A_slow_pace_retries_a_refused_raise_once_after_its_gap()
    {
        Assert.True(_session.Ribbon.TryChangePace!("Slow"));
        var document = Attached();
        AwaitFirstRead(document, HostGoesIdle);
        var walls = Enumerable.Range(0, 4).Select(i => Entity("WallInstance", $"w{i}",
            """{"name":"w@i","base_level":@L,"unconnected_height":{"value":3},"location_line":{"start":{"x":0,"y":@i},"end":{"x":4,"y":@i}}}""".Replace("@i", $"{i}").Replace("@L", L0))).ToList();
        var applier = Assert.IsType<RevitForwardApplier>(App.ForwardApplier);
        applier.OnModelChanged(new ModelSnapshot { ProjectId = "project-1", BaseHash = "h1", Entities = [Entity("Level", "Level 1", L0), .. walls] });

        // The design takes several Slow passes. The applier, the listener and the sweep share one paced
        // wake, so a pass may join a wait another armed: the refused raise below, armed alone, shows the gap.
        IdleUntil(() => walls.All(wall => App.Coordinator!.TryGetBoundElementId(wall.Name) is not null));

        // Revit refuses the raise (the event it is handed is gone): it is raised again once the Slow gap has passed.
        var refusing = ExternalEvent.Create(applier);
        refusing.Dispose();
        applier.Bind(refusing);
        var refused = _clock.Elapsed;
        applier.RequestApplyIfPending();
        applier.Bind(ExternalEvent.Create(applier));
        var retried = IdleUntil(() => _clock.Elapsed - refused > TimeSpan.FromSeconds(1));
        Assert.True(Assert.Single(retried) - refused >= SlowGap, $"{retried[0] - refused}");
        Assert.Contains(_session.LogLines.Lines, line => line.Contains("retrying after the continuation gap"));
    }
}
