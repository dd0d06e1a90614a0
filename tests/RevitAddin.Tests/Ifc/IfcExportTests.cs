/*
 * Tests the IFC export path. IfcExportTests export a project with a wall into a temporary folder
 * and read the file back through IFCFile. They check the projected identity set, the parameter
 * template pinned for the export and restored after it, and the length unit. They also check how
 * RevitIfcExportFailureRecorder handles warnings and errors. ImportExportTests raise the import
 * through App in a payload session and catch the written model.ifc while service requests go out.
 * They also check that an accepted floor opening with no exported identity is reported while the
 * export still completes.
 */
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;
using RevitAddin.Core;
using RevitAddin.Tests.Payload;
using Serilog;
using ModelSnapshot = RevitAddin.Core.Wire.ModelSnapshot;
using Xunit;

namespace RevitAddin.Tests.Ifc;

/// <summary>
/// The IFC export of a stand-in model: Revit's exporter (its stand-in) writes the file under the add-in's
/// parameter-template scope, and the add-in projects its own property sets into the written file.
/// </summary>
public sealed class IfcExportTests : IDisposable
{
    /// <summary>
    /// Per-test export folder; Dispose deletes it along with its contents.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ifc-export-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void TheModelIsExportedAndTheAddInsPropertySetIsProjectedIntoTheFile()
    {
        var document = IfcDocuments.Project();
        var wall = IfcDocuments.Wall(document, 0, 20);
        string path = Path.Combine(_folder, "model.ifc");

        // The export runs in a transaction with the template scope applied; the using disposes the
        // scope before the lambda returns and the transaction commits.
        IfcDocuments.InTransaction(document, () =>
        {
            using (RevitIfcParameterTemplateScope.Apply(document))
                return document.Export(_folder, "model", new IFCExportOptions());
        });
        Assert.True(File.Exists(path));

        var file = IFCFile.Create(new IFCFileModelOptions());
        file.Read(new IFCFileReadOptions { FileName = path });
        // The wall is matched in the file by GlobalId: its Revit export id is encoded with
        // IfcGuidEncoder and compared with each IfcWall's GlobalId text. Single fails on no match
        // or on several.
        string wallGlobalId = IfcGuidEncoder.ToIfcGuid(ExportUtils.GetExportId(document, wall.Id));
        var exportedWall = file.GetInstances("IfcWall", true)
            .Single(handle => RevitIfcFileProjection.Text(handle, "GlobalId") == wallGlobalId);
        // The identity set is added to the in-memory model, then ReplaceExport writes it over the
        // same path, which the text checks then read.
        RevitIfcFileProjection.AddElementIdentity(file, exportedWall, "Wall A", "uid-1");
        RevitIfcFileProjection.ReplaceExport(file, path);

        string text = File.ReadAllText(path);
        Assert.Contains("'FennoRa_Element'", text);
        Assert.Contains("IFCLABEL('uid-1')", text);
        Assert.Contains(wallGlobalId, text);
    }

    [Fact]
    public void TheExportPipelineWritesTheModelAndLeavesTheDocumentAsItWas()
    {
        var document = IfcDocuments.Project();
        var wall = IfcDocuments.Wall(document, 0, 20);
        // Sorted ids of all non-type elements, taken so the last assertion can show the pipeline
        // adds or removes none.
        var before = new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds().Select(id => id.Value).Order().ToList();

        // The predicate passed last accepts only the wall's id value. exportedIds maps GlobalIds
        // to id values, and the wall's entry gives the GlobalId searched for in the file.
        string path = RevitIfcExportPipeline.ExportWithFennoRaPsets(document, _folder, Log.Logger,
            out var exportedIds, out var failures, id => id == wall.Id.Value);

        Assert.Equal(Path.Combine(_folder, "model.ifc"), path);
        string wallGlobalId = Assert.Single(exportedIds, pair => pair.Value == wall.Id.Value).Key;
        string text = File.ReadAllText(path);
        Assert.Contains(wallGlobalId, text);
        Assert.Contains("IFCWALL", text);
        Assert.Empty(failures);
        Assert.Equal(before, new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds().Select(id => id.Value).Order().ToList());
    }

    [Fact]
    public void TheParameterTemplateIsPinnedForTheExportAndRestoredAfterwards()
    {
        var document = IfcDocuments.Project();
        var template = IfcDocuments.InTransaction(document, () => IFCParameterTemplate.GetOrCreateInSessionTemplate(document));
        // Material parameters are turned on here; inside the scope, element parameters must read
        // on and material parameters off.
        IfcDocuments.InTransaction(document, () => template.ExportRevitMaterialParameters = true);

        IfcDocuments.InTransaction(document, () =>
        {
            using (RevitIfcParameterTemplateScope.Apply(document))
            {
                Assert.True(template.ExportRevitElementParameters);
                Assert.False(template.ExportRevitMaterialParameters);
            }
            // The 0 only satisfies InTransaction's result type.
            return 0;
        });

        // After the scope is disposed, both flags are back to their values from before it.
        Assert.False(template.ExportRevitElementParameters);
        Assert.True(template.ExportRevitMaterialParameters);
    }

    [Fact]
    public void TheExportedLengthUnitIsReadAsMetersPerUnit()
    {
        var document = IfcDocuments.Project();
        IfcDocuments.Wall(document, 0, 10);
        document.Export(_folder, "units", new IFCExportOptions());
        var file = IFCFile.Create(new IFCFileModelOptions());
        file.Read(new IFCFileReadOptions { FileName = Path.Combine(_folder, "units.ifc") });

        // A metric project writes millimetres, read back as 0.001 metres per length unit and
        // compared to 12 decimal places.
        Assert.Equal(0.001, RevitIfcFileProjection.MetersPerLengthUnit(file), 12);
    }

    [Fact]
    public void AnExportWarningIsRecordedAndTheExportGoesOn()
    {
        var document = IfcDocuments.Project();
        var wall = IfcDocuments.Wall(document, 0, 10);
        var failureId = new FailureDefinitionId(Guid.NewGuid());

        // A message built from an id and a failing element posts a warning. The recorder keeps its
        // id as a Guid string, the Warning severity and the wall's id value, and the commit
        // succeeds.
        var (status, recorder) = CommitWithRecorder(document, new FailureMessage(failureId).SetFailingElement(wall.Id));

        var failure = Assert.Single(recorder.Failures);
        Assert.Equal(failureId.Guid.ToString(), failure.FailureId);
        Assert.Equal("Warning", failure.Severity);
        Assert.Equal([wall.Id.Value], failure.ElementIds);
        Assert.Equal(TransactionStatus.Committed, status);
    }

    [Fact]
    public void AnExportErrorIsRecordedAndRollsTheExportBack()
    {
        var document = IfcDocuments.Project();
        var wall = IfcDocuments.Wall(document, 0, 10);
        var error = new FailureMessage(new FailureDefinitionId(Guid.NewGuid()), FailureSeverity.Error, "The element cannot be exported.", [wall.Id]);

        var (status, recorder) = CommitWithRecorder(document, error);

        var failure = Assert.Single(recorder.Failures);
        Assert.Equal("Error", failure.Severity);
        Assert.Equal("The element cannot be exported.", failure.Description);
        // The error is kept with its description and the commit rolls back, so only the wall made
        // before the transaction remains.
        Assert.Equal(TransactionStatus.RolledBack, status);
        Assert.Single(new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.Wall)));
    }

    /// <summary>Adds a wall in a transaction whose failures go through the recorder, posts the failure, commits.</summary>
    private static (TransactionStatus Status, RevitIfcExportFailureRecorder Recorder) CommitWithRecorder(Document document, FailureMessage failure)
    {
        // The recorder is installed as the failures preprocessor before anything is posted. The
        // failure posted after the new wall therefore passes through it during Commit, whose
        // status is returned beside it.
        var recorder = new RevitIfcExportFailureRecorder();
        using var transaction = new Transaction(document, "export");
        transaction.Start();
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(recorder);
        transaction.SetFailureHandlingOptions(options);
        Autodesk.Revit.DB.Wall.Create(document, Line.CreateBound(new XYZ(0, 5, 0), new XYZ(10, 5, 0)), IfcDocuments.FirstLevel(document).Id, false);
        document.PostFailure(failure);
        return (transaction.Commit(), recorder);
    }
}

/// <summary>
/// The import's export, as the pane raises it on a session's document: the file handed to the upload is the
/// add-in's export, stamped with the FennoRa property sets and holding the walls it exported.
/// </summary>
[Collection(nameof(PayloadSession))]
public sealed class ImportExportTests : AppWithServiceTests
{

    /// <summary>Sees the service calls go by and keeps the import's export from the upload's folder while it is there.</summary>
    private sealed class ExportTap(string wallGlobalId) : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// Text of the first model.ifc that contains the wall's GlobalId; null until one is found.
        /// </summary>
        public string? Export { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string folder = Path.Combine(Path.GetTempPath(), "FennoRa", "import");
            // Searches the import folder on each request while Export is null; ??= stops the
            // search once a matching file has been read.
            Export ??= Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "model.ifc", SearchOption.AllDirectories).Select(File.ReadAllText).FirstOrDefault(text => text.Contains(wallGlobalId))
                : null;
            return base.SendAsync(request, cancellationToken);
        }
    }

    [Fact]
    public void TheImportExportsTheModelWithTheFennoRaPropertySets()
    {
        var document = _session.NewDocument();
        var walls = new[] { IfcDocuments.Wall(document, 0, 20), IfcDocuments.Wall(document, 10, 20) };
        IfcDocuments.InTransaction(document, () =>
        {
            // An M_Single-Flush door is activated and hosted on the first wall at (5, 0, 0), so
            // the export holds a door. First throws if the document has no such symbol.
            var door = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(symbol => symbol.Family.Name == "M_Single-Flush");
            door.Activate();
            return document.Create.NewFamilyInstance(new XYZ(5, 0, 0), door, walls[0], IfcDocuments.FirstLevel(document), Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
        });
        var globalIds = walls.Select(wall => IfcGuidEncoder.ToIfcGuid(ExportUtils.GetExportId(document, wall.Id))).ToArray();
        var tap = new ExportTap(globalIds[0]);
        // The session's client and document, as the pane's sign-in and the attacher publish them; the trigger is App's.
        App.CurrentServiceClient = ServiceClient.Create(new AddinConfig { BaseUrl = _service.BaseAddress.AbsoluteUri }, new HttpClient(tap), new PendingModelRequests());
        App.PublishSessionDocument(document);
        var trigger = App.ImportTrigger!;
        trigger.SetSession(_service.SessionId, _service.SessionToken, document);

        // Raise queues the import and RunPending runs it. The test then waits up to 100 times 50
        // ms for the tap, failing with the session's log lines if nothing was caught.
        trigger.Raise();
        ExternalEvent.RunPending(_session.Ui, (name, ex) => throw new Xunit.Sdk.XunitException($"{name}: {ex}"));
        for (var waited = 0; tap.Export is null && waited < 100; waited++) Thread.Sleep(50);

        Assert.True(tap.Export is not null, string.Join("\n", _session.LogLines.Lines));
        Assert.Contains("'FennoRa_Door'", tap.Export);
        Assert.All(globalIds, globalId => Assert.Contains(globalId, tap.Export));
    }

    [Fact]
    public void An_accepted_floor_opening_the_export_writes_no_tagged_opening_for_is_reported_and_the_export_goes_on()
    {
        var document = Attached();
        var design = new ModelSnapshot
        {
            ProjectId = "project-1",
            BaseHash = "h1",
            Entities =
            [
                Entity("Level", "Level 1", L0),
                Entity("FloorInstance", "f1", """{"name":"f1","level":@L,"boundary":{"vertices":[{"x":0,"y":0},{"x":8,"y":0},{"x":8,"y":6},{"x":0,"y":6}]},"family_type":{"name":"Floor 150","thickness":{"value":0.15}}}""".Replace("@L", L0)),
                Entity("OpeningElement", "o1", """{"name":"o1","host_id":"f1","level":@L,"origin":{"x":2,"y":2},"width":{"value":1},"height":{"value":0.15},"depth":{"value":1}}""".Replace("@L", L0)),
            ],
        };
        // Apply gets a check that holds once the accepted checkpoint's inventory has an entry with
        // source name o1, the opening.
        Apply(document, design, () => AcceptedCheckpointStorage.Read(document)?.Inventory.Any(entry => entry.SourceName == "o1") == true);
        string folder = Path.Combine(_service.Folder, "export");

        // The stand-in exporter writes the opening untagged: no exported opening carries its identity.
        string path = RevitIfcExportPipeline.ExportWithFennoRaPsets(document, folder, Log.Logger, out _, out var failures, _ => true);

        // The predicate _ => true passes every element id; exactly one failure must mention the
        // opening identity, with a message counting one element and one identity.
        Assert.True(File.Exists(path));
        var failure = Assert.Single(failures, failure => failure.Description.Contains("opening identity"));
        Assert.Equal("1 element Lanlafen AI created lacks its opening identity in the IFC: no exported product carries the identity of 1.", failure.Description);
    }
}
