using System.IO;
using RevitAddin.Core;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace RevitAddin.Tests.Ifc;

/// <summary>The user's family library folders read into the add-in's library index.</summary>
public sealed class FamilyLibraryTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "family-library-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    private sealed class Captured : ILogEventSink
    {
        public List<string> Lines { get; } = [];
        public void Emit(LogEvent logEvent) => Lines.Add(logEvent.Level + " " + logEvent.RenderMessage());
    }

    [Fact]
    public async Task AnUnreadableFamilyFileIsSkippedAndTheSkipIsLoggedWhileTheRestIsIndexed()
    {
        var project = IfcDocuments.Project();
        string folder = Path.Combine(_root, "Office Library");
        string door = LibraryFolders.SaveFamily(project, "M_Single-Flush", folder);
        string broken = Path.Combine(folder, "Broken.rfa");
        File.WriteAllText(broken, "not a family file");
        var log = new Captured();

        var index = App.NewFamilyLibraryIndex(() => [folder], Path.Combine(_root, "cache"), LibraryFolders.PartAtomOf,
            new LoggerConfiguration().WriteTo.Sink(log).CreateLogger());

        Assert.True(await index.Rebuild());
        var family = Assert.Single(index.Current.Families);
        Assert.Equal(door, family.Path);
        Assert.Equal(1, index.Current.FamilyCountIn(folder));
        Assert.Contains(log.Lines, line => line.StartsWith("Warning") && line.Contains("skipped") && line.Contains(broken));
    }
}
