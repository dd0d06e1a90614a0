using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.Forward;

/// <summary>
/// A document is bound to its service project by its key: the save-invariant key (project
/// information and creation id) holds across save-as and reopen; the closed wrapper is no longer
/// the same document as the reopened one.
/// </summary>
public sealed class DocumentKeyTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "forward-keys-" + Guid.NewGuid().ToString("N"));
    private readonly ILogger _log = new LoggerConfiguration().CreateLogger();

    public DocumentKeyTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void The_save_invariant_key_survives_save_as_and_reopen()
    {
        var application = new Application();
        Document document = application.NewProjectDocument(UnitSystem.Metric);
        string invariant = RevitDocumentKeys.SaveInvariantKeyFor(document, _log);

        string path = Path.Combine(_folder, "bound.rvt");
        document.SaveAs(path);
        Assert.True(document.Close(false));
        Document reopened = application.OpenDocumentFile(path);

        Assert.NotNull(invariant);
        Assert.Equal(invariant, RevitDocumentKeys.SaveInvariantKeyFor(reopened, _log));
        Assert.False(RevitDocumentKeys.IsSameDocument(document, reopened, _log));
    }

    [Fact]
    public void Two_new_documents_never_share_a_key()
    {
        var application = new Application();
        Document first = application.NewProjectDocument(UnitSystem.Metric);
        Document second = application.NewProjectDocument(UnitSystem.Metric);

        Assert.NotEqual(RevitDocumentKeys.KeyFor(first, _log), RevitDocumentKeys.KeyFor(second, _log));
        Assert.NotEqual(RevitDocumentKeys.SaveInvariantKeyFor(first, _log), RevitDocumentKeys.SaveInvariantKeyFor(second, _log));
        Assert.True(RevitDocumentKeys.IsSameDocument(first, first, _log));
        Assert.False(RevitDocumentKeys.IsSameDocument(first, second, _log));
    }
}
