/*
 * Links two new projects into a host, closes one of them, and reads the host's links with
 * RevitLinkInstanceReader. A link whose document is open reports that document's creation GUID,
 * project information id, a version stamp and a transform. A link whose document is closed reports
 * an empty GUID and no version stamp, yet is still listed.
 */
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

    [Fact]
    public void ALinkIsReadWithItsDocumentOnlyWhileThatDocumentIsOpen()
    {
        var application = new Application();
        var host = application.NewProjectDocument(UnitSystem.Metric);
        var structure = application.NewProjectDocument(UnitSystem.Metric);
        var site = application.NewProjectDocument(UnitSystem.Metric);
        var open = Link(host, structure);
        var closed = Link(host, site);
        // Closing the site document after linking leaves its link in the host without a loaded
        // document.
        site.Close(false);

        var links = RevitLinkInstanceReader.Read(host);

        Assert.Equal(2, links.Count);
        var loaded = links.Single(link => link.InstanceUniqueId == open.UniqueId);
        Assert.True(loaded.IsLoaded);
        Assert.Equal(structure.CreationGUID, loaded.CreationGuid);
        Assert.Equal(structure.ProjectInformation.UniqueId, loaded.ProjectInformationUniqueId);
        Assert.NotNull(loaded.VersionStamp);
        // The first twelve transform values, rounded to nine places to drop floating noise, must
        // match an untransformed placement, since the link was created with no offset.
        Assert.Equal([1d, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0], loaded.TransformMeters.Take(12).Select(value => Math.Round(value, 9)));
        var unloaded = links.Single(link => link.InstanceUniqueId == closed.UniqueId);
        Assert.False(unloaded.IsLoaded);
        Assert.Equal(Guid.Empty, unloaded.CreationGuid);
        Assert.Null(unloaded.VersionStamp);
    }
}
