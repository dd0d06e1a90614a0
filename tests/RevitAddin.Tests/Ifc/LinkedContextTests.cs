using System.IO;
using System.IO.Compression;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RevitAddin.Tests.Payload;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.Ifc;

/// <summary>The linked models around the exported one, as the linked-context export reads them.</summary>
public sealed class LinkedContextTests
{
    private static RevitLinkInstance Link(Document host, Document linked) => IfcDocuments.InTransaction(host,
        () => RevitLinkInstance.Create(host, RevitLinkType.Load(host, linked).Id));

    /// <summary>The host's API context: each queued export runs when the queue is drained, as Revit runs the raised export event.</summary>
    private sealed class ApiContext(LinkedContextExportQueue queue) : ILinkedContextExportRunner
    {
        public Task<LinkExport> RunAsync(string hostKey, Func<LinkExport> export, CancellationToken cancellationToken) =>
            queue.Enqueue(hostKey, export, () => ThreadPool.QueueUserWorkItem(_ => queue.Drain()), cancellationToken);
    }

    [Fact]
    public void ALinkIsReadWithItsDocumentOnlyWhileThatDocumentIsOpen()
    {
        var application = new Application();
        var host = application.NewProjectDocument(UnitSystem.Metric);
        var structure = application.NewProjectDocument(UnitSystem.Metric);
        var site = application.NewProjectDocument(UnitSystem.Metric);
        var open = Link(host, structure);
        var closed = Link(host, site);
        site.Close(false);

        var links = RevitLinkInstanceReader.Read(host);

        Assert.Equal(2, links.Count);
        var loaded = links.Single(link => link.InstanceUniqueId == open.UniqueId);
        Assert.True(loaded.IsLoaded);
        Assert.Equal(structure.CreationGUID, loaded.CreationGuid);
        Assert.Equal(structure.ProjectInformation.UniqueId, loaded.ProjectInformationUniqueId);
        Assert.NotNull(loaded.VersionStamp);
        Assert.Equal([1d, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0], loaded.TransformMeters.Take(12).Select(value => Math.Round(value, 9)));
        var unloaded = links.Single(link => link.InstanceUniqueId == closed.UniqueId);
        Assert.False(unloaded.IsLoaded);
        Assert.Equal(Guid.Empty, unloaded.CreationGuid);
        Assert.Null(unloaded.VersionStamp);
    }

    [Fact]
    public async Task ALinkedModelIsExportedToIfcUploadedAndRegisteredWithTheService()
    {
        using var service = new ServiceStandIn();
        var application = new Application();
        var host = application.NewProjectDocument(UnitSystem.Metric);
        var structure = application.NewProjectDocument(UnitSystem.Metric);
        IfcDocuments.Wall(structure, 0, 20);
        Link(host, structure);
        var links = new RevitLinkedContextHost(new ApiContext(new LinkedContextExportQueue(TimeProvider.System)), Log.Logger);
        using var uploader = new GcsResumableUpload();
        using var exporter = links.NewExporter(host);

        var pass = await LinkedContextPass.RunAsync(links.ReadLinks(host),
            service.Client().LinkedContextSession(service.SessionId, service.SessionToken, uploader),
            exporter, new LinkExportDurations(), new LinkUploadRefusals(), onRequest: true, CancellationToken.None);

        var entry = Assert.Single(pass.Registry!.Entries);
        Assert.Equal(LinkedContextEntryStatus.Loaded, entry.Status);
        Assert.Contains(entry.LinkDocumentId, service.Sessions.LinkedContextOf(service.SessionId));
        string upload = Assert.Single(Directory.GetFiles(Path.Combine(service.Folder, "uploads")));
        using var ifc = new StreamReader(new GZipStream(File.OpenRead(upload), CompressionMode.Decompress));
        string text = await ifc.ReadToEndAsync();
        Assert.StartsWith("ISO-10303-21;", text);
        Assert.Contains("IFCWALL", text);
    }
}
