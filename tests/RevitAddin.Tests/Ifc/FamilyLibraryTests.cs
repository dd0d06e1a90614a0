/*
 * Exercises the family library index and its host query. FamilyLibraryTests saves families into
 * temporary folders and builds an index with App.NewFamilyLibraryIndex. It drives the index
 * through LibraryFolderRequest.Handle or Rebuild, then checks posted results, saved folders,
 * categories, offline roots and log lines. Its last test polls the service until the publisher's
 * upload arrives. FamilyLibraryQueryTests runs a live App in a payload session and checks that a
 * host read, or a created document owing a measurement, queues the library sweep.
 */
using System.IO;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Tests.Payload;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace RevitAddin.Tests.Ifc;

/// <summary>The user's family library folders read into the add-in's library index.</summary>
public sealed class FamilyLibraryTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, holding the library folders, the settings file and the
    /// cache; Dispose removes all of it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "family-library-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Flattens each log event to level, rendered message and exception. Tests can then match the
    /// level word at the start, and paths or exception type names inside.
    /// </summary>
    private sealed class Captured : ILogEventSink
    {
        public List<string> Lines { get; } = [];
        public void Emit(LogEvent logEvent) => Lines.Add(logEvent.Level + " " + logEvent.RenderMessage() + " " + logEvent.Exception);
    }

    [Fact]
    public async Task AFolderTheUserAddsIsRememberedAndItsFamiliesAreReadIntoTheIndex()
    {
        var project = IfcDocuments.Project();
        string folder = Path.Combine(_root, "Doors and Windows");
        LibraryFolders.SaveFamily(project, "M_Single-Flush", folder);
        LibraryFolders.SaveFamily(project, "M_Fixed", folder);
        var folders = new LibraryFolderSettings(Path.Combine(_root, "family-libraries.json"), _ => { });
        var index = App.NewFamilyLibraryIndex(folders.Load, Path.Combine(_root, "cache"), LibraryFolders.PartAtomOf,
            new LoggerConfiguration().CreateLogger());
        var posted = new List<LibraryFolderResult>();

        // The folder delegate supplies the folder to add and results are posted to the list. The
        // error delegate rethrows, so any failure ends the test.
        await LibraryFolderRequest.Handle(index, folders, () => folder, posted.Add, (_, ex) => throw ex);

        // The first result is "added" with no family count; the second is "added" with the two
        // saved families counted.
        Assert.Equal([("added", (int?)null), ("added", 2)], posted.Select(result => (result.Status, result.Families)));
        Assert.EndsWith("Doors and Windows", Assert.Single(folders.Load()));
        Assert.Equal(["Doors", "Windows"], index.Current.Families.Select(family => family.Category).Order());
        Assert.Contains(index.Current.Families, family => family.FamilyName == "M_Fixed" && family.Types.Count > 0);
    }

    [Fact]
    public async Task AFolderThatDoesNotExistIsAnOfflineLibraryWithItsReasonAndTheOthersAreStillIndexed()
    {
        var project = IfcDocuments.Project();
        string office = Path.Combine(_root, "Office Library");
        LibraryFolders.SaveFamily(project, "M_Single-Flush", office);
        LibraryFolders.SaveFamily(project, "M_Fixed", office);
        string missing = Path.Combine(_root, "Gone Library");
        var folders = new LibraryFolderSettings(Path.Combine(_root, "family-libraries.json"), _ => { });
        var log = new Captured();
        var index = App.NewFamilyLibraryIndex(folders.Load, Path.Combine(_root, "cache"), LibraryFolders.PartAtomOf,
            new LoggerConfiguration().WriteTo.Sink(log).CreateLogger());
        var posted = new List<LibraryFolderResult>();

        // The missing folder goes first and its results are dropped; adding the office folder
        // afterwards must still post a count of 2.
        await LibraryFolderRequest.Handle(index, folders, () => missing, _ => { }, (_, ex) => throw ex);
        await LibraryFolderRequest.Handle(index, folders, () => office, posted.Add, (_, ex) => throw ex);

        Assert.Equal(("added", (int?)2), (posted[^1].Status, posted[^1].Families));
        // The missing folder stays in the index as Offline under its folder name, and an Error
        // line names its path and DirectoryNotFoundException.
        Assert.Equal(LibraryRootStatus.Offline, index.Current.RootStatuses.Single(status => status.Library == "Gone Library").Status);
        Assert.Contains(log.Lines, line => line.StartsWith("Error") && line.Contains(missing) && line.Contains("DirectoryNotFoundException"));
    }

    [Fact]
    public async Task AnUnreadableFamilyFileIsSkippedAndTheSkipIsLoggedWhileTheRestIsIndexed()
    {
        var project = IfcDocuments.Project();
        string folder = Path.Combine(_root, "Office Library");
        string door = LibraryFolders.SaveFamily(project, "M_Single-Flush", folder);
        string broken = Path.Combine(folder, "Broken.rfa");
        // A text file with the family extension sits beside a real family; it must be skipped with
        // a Warning naming its path while the door is still indexed.
        File.WriteAllText(broken, "not a family file");
        var log = new Captured();

        var index = App.NewFamilyLibraryIndex(() => [folder], Path.Combine(_root, "cache"), LibraryFolders.PartAtomOf,
            new LoggerConfiguration().WriteTo.Sink(log).CreateLogger());

        // Rebuild is called directly here, with a fixed one-folder source instead of saved
        // settings.
        Assert.True(await index.Rebuild());
        var family = Assert.Single(index.Current.Families);
        Assert.Equal(door, family.Path);
        Assert.Equal(1, index.Current.FamilyCountIn(folder));
        Assert.Contains(log.Lines, line => line.StartsWith("Warning") && line.Contains("skipped") && line.Contains(broken));
    }

    [Fact]
    public async Task TheDocumentsFamilyLibraryIsPublishedToTheService()
    {
        using var service = new ServiceStandIn();
        var project = IfcDocuments.Project();
        var library = RevitFamilyLibraryReader.Read(project, CancellationToken.None);
        var log = new LoggerConfiguration().CreateLogger();
        using var sender = new BackgroundSender(16);
        sender.Start();
        using var publisher = new RevitFamilyLibraryPublisher(new SystemClock(), log, () => sender);
        publisher.SetSession(service.SessionId, service.SessionToken);

        // Offer is given the publisher's current Generation and the library's hash and must return
        // true.
        Assert.True(publisher.Offer(project, service.Client(), service.SessionId, service.SessionToken, publisher.Generation,
            library, FamilyLibrarySerializer.Hash(library), humanChanged: false));

        string? published = null;
        // The upload is not awaited, so the test polls the service every 100 ms, up to 100 times
        // (about ten seconds).
        for (var waited = 0; published is null && waited < 100; waited++)
        {
            await Task.Delay(100);
            published = service.Sessions.FamilyLibraryOf(service.SessionId);
        }
        // The published JSON must hold an entries array as long as the library read from the
        // document, with one entry naming M_Fixed.
        var entries = Assert.IsType<JsonArray>(JsonNode.Parse(published!)!["entries"]);
        Assert.Equal(library.Entries!.Count, entries.Count);
        Assert.Contains(entries, entry => entry!.ToJsonString().Contains("M_Fixed"));
    }
}

/// <summary>The page's host read of the family library, answered by App's family handler.</summary>
[Collection(nameof(PayloadSession))]
public sealed class FamilyLibraryQueryTests : IDisposable
{
    private readonly PayloadSession _session = new();
    private readonly App _app = new();

    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own session and App; Dispose
    /// stops the App before disposing the session.
    /// </summary>
    public FamilyLibraryQueryTests() => _session.Start(_app);

    public void Dispose()
    {
        _app.Stop();
        _session.Dispose();
    }

    [Fact]
    public void AHostReadOfTheLibrarySeedsTheLibrarySweep()
    {
        _session.NewDocument();
        // The read the family handler's turn makes for a family_library host query (its turn as a whole
        // does not load here: the same method opens the WPF family picker).
        Assert.IsType<System.Text.Json.Nodes.JsonObject>(App.FamilyQueries!.ResolveHostFamilyLibrary(_session.Ui));

        // The read kicked the sweep, which posts the complete library on Revit's next turn.
        Assert.Contains("Lanlafen AI family-library sweep", ExternalEvent.RunPending(_session.Ui, (name, ex) => throw new Xunit.Sdk.XunitException($"{name}: {ex}")));
    }

    [Fact]
    public void AMeasurementAWriteHoldSkippedIsTakenOnceWritesAreAuthorized()
    {
        var document = _session.NewDocument();
        // The document is marked as owing a measurement before writes are allowed. ObserveCreated
        // must then take that measurement, which shows as the sweep queued for the next
        // RunPending.
        RevitDocumentWriteGuard.MeasuredTypeBoxesOf(document).OweMeasurement();

        RevitDocumentWriteGuard.ObserveCreated(document);

        // RunPending runs the queued external events and yields their names; any handler failure
        // becomes a test failure.
        Assert.Contains("Lanlafen AI family-library sweep", ExternalEvent.RunPending(_session.Ui, (name, ex) => throw new Xunit.Sdk.XunitException($"{name}: {ex}")));
    }
}
