/*
 * Checks two parts of linked-model export. The first test places a project holding one wall as a
 * link in a host project, exports it through RevitLinkedContextExporter with a runner that calls
 * the export straight away, and reads the gzipped IFC back to find a wall entity. The second test
 * races FailPending for one host key against Drain on a shared LinkedContextExportQueue, and
 * requires that another host's export still completes.
 */
using System.IO;
using System.IO.Compression;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using RevitAddin.Tests.Payload;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.Ifc;

/// <summary>A linked model exported to IFC on the host's API context, inside Revit's link export scope.</summary>
public sealed class LinkedExportTests
{
    /// <summary>
    /// Runs the export on the calling thread and hands back an already completed task, so Export
    /// returns its result without a separate API-context thread.
    /// </summary>
    private sealed class InlineRunner : ILinkedContextExportRunner
    {
        public Task<LinkExport> RunAsync(string hostKey, Func<LinkExport> export, CancellationToken cancellationToken)
            => Task.FromResult(export());
    }

    [Fact]
    public void ALoadedLinkIsExportedToAGzippedIfcHoldingItsWalls()
    {
        var host = IfcDocuments.Project();
        var linked = IfcDocuments.Project();
        IfcDocuments.Wall(linked, 0, 20);
        var instance = IfcDocuments.InTransaction(host,
            () => RevitLinkInstance.Create(host, RevitLinkType.Load(host, linked).Id));
        var log = new LogLines();
        using var exporter = new RevitLinkedContextExporter(host, new InlineRunner(), new LoggerConfiguration().WriteTo.Sink(log).CreateLogger());

        var export = exporter.Export(new LinkedContextEntry
        {
            DisplayName = linked.Title,
            InstanceId = instance.UniqueId,
            LinkDocumentId = linked.CreationGUID.ToString(),
            Status = LinkedContextEntryStatus.Loaded,
            Transform = [],
            VersionStamp = "1",
        });

        // The captured log lines are the failure message, so a failed export shows why it did not
        // write.
        Assert.True(export.Outcome == LinkExportOutcome.Written, string.Join("\n", log.Lines));
        using var gz = new GZipStream(File.OpenRead(export.File!.GzipPath), CompressionMode.Decompress);
        Assert.Contains("IFCWALL", new StreamReader(gz).ReadToEnd());
    }

    [Fact]
    public void EndingOneHostsQueuedExportsWhileTheQueueDrainsLeavesNoOtherHostsExportWaiting()
    {
        // The race depends on timing, so it is repeated 200 times to make a bad interleaving
        // likely to appear.
        for (int round = 0; round < 200; round++)
        {
            var queue = new LinkedContextExportQueue(TimeProvider.System);
            // Fifty "gone" entries ahead of "kept" leave Drain still working through them while
            // FailPending runs on the other thread.
            for (int index = 0; index < 50; index++)
                queue.Enqueue("gone", () => LinkExport.NoFile, () => true, CancellationToken.None);
            var kept = queue.Enqueue("kept", () => LinkExport.NoFile, () => true, CancellationToken.None);
            // A two-party barrier releases both threads together, so FailPending and Drain start
            // as close to the same moment as possible.
            using var start = new Barrier(2);
            var ending = Task.Run(() => { start.SignalAndWait(); queue.FailPending("gone"); });
            start.SignalAndWait();
            queue.Drain();
            ending.Wait();

            Assert.True(kept.IsCompleted, $"round {round}");
        }
    }
}
