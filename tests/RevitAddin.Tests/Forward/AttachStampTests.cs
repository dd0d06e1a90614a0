using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// The stamps the add-in keeps on the elements it builds live in the document's extensible
/// storage: they are written to the file on save and read back after the document is reopened.
/// </summary>
public sealed class AttachStampTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "forward-stamps-" + Guid.NewGuid().ToString("N"));

    public AttachStampTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Stamps_survive_save_and_reopen()
    {
        var application = new Application();
        Document document = application.NewProjectDocument(UnitSystem.Metric);
        long levelId, viewMarkedId;
        using (var transaction = new Transaction(document, "FennoRa: build"))
        {
            transaction.Start();
            Level level = Level.Create(document, 10.0);
            FennoRaOwnedLevel.StampOwned(level);
            FennoRaElementIdentity.Write(level, "2VJ3sdfHr0pBf8kC$Ge0aQ");
            FennoRaLevelIdentity.Write(level, "story-2", writtenIsBuildingStory: true);
            Level provisioned = Level.Create(document, 20.0);
            FennoRaViewMark.StampLevelProvisioned(provisioned);
            FennoRaLevelIdentity.Write(provisioned, "story-3", writtenIsBuildingStory: null);
            transaction.Commit();
            levelId = level.Id.Value;
            viewMarkedId = provisioned.Id.Value;
        }
        string path = Path.Combine(_folder, "attached.rvt");
        document.SaveAs(path);
        Assert.True(document.Close(false));

        Document reopened = application.OpenDocumentFile(path);
        var level2 = (Level)reopened.GetElement(new ElementId(levelId));
        var provisioned2 = (Level)reopened.GetElement(new ElementId(viewMarkedId));

        Assert.True(FennoRaOwnedLevel.IsOwned(level2));
        Assert.Equal("2VJ3sdfHr0pBf8kC$Ge0aQ", FennoRaElementIdentity.Read(level2));
        Assert.True(FennoRaViewMark.IsLevelProvisioned(provisioned2));
        Assert.False(FennoRaOwnedLevel.IsOwned(provisioned2));
        Assert.Equal(new RevitAddin.Core.LevelIdentityStamp("story-2", true), FennoRaLevelIdentity.Read(level2));
        // An identity on a level this project maintains is not a mere binding; on any other level it is.
        Assert.False(FennoRaLevelIdentity.IsBound(level2));
        Assert.True(FennoRaLevelIdentity.IsBound(provisioned2));
    }

    [Fact]
    public void A_stamp_copied_onto_another_element_grants_no_ownership()
    {
        var application = new Application();
        Document document = application.NewProjectDocument(UnitSystem.Metric);
        using var transaction = new Transaction(document, "FennoRa: build");
        transaction.Start();
        Level owned = Level.Create(document, 10.0);
        FennoRaOwnedLevel.StampOwned(owned);
        FennoRaElementIdentity.Write(owned, "0aQ2VJ3sdfHr0pBf8kC$Ge");
        FennoRaLevelIdentity.Write(owned, "story-2", writtenIsBuildingStory: false);
        Level copy = Level.Create(document, 20.0);
        // What copy/paste does: the pasted element carries the source's entities unchanged.
        foreach (Guid schemaGuid in owned.GetEntitySchemaGuids())
        {
            copy.SetEntity(owned.GetEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(schemaGuid)!));
        }

        Assert.True(FennoRaOwnedLevel.IsOwned(owned));
        Assert.False(FennoRaOwnedLevel.IsOwned(copy));
        Assert.Null(FennoRaElementIdentity.Read(copy));
        Assert.Null(FennoRaLevelIdentity.Read(copy));
        Assert.Equal("0aQ2VJ3sdfHr0pBf8kC$Ge", FennoRaElementIdentity.ReadCopiedFrom(copy, owned.UniqueId));
        transaction.RollBack();
    }
}
