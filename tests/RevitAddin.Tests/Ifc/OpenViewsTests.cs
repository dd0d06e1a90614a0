/*
 * Activates sheet views through RevitOpenViews, lists the open views, and closes the inactive
 * ones. It also checks that activating a view template is refused. Activate answers null on
 * success and a message on refusal.
 */
using Autodesk.Revit.UI;
using Serilog;
using Xunit;

namespace RevitAddin.Tests.Ifc;

/// <summary>The drawings' views opened, listed and tidied in the stand-in host's windows.</summary>
public sealed class OpenViewsTests
{
    private static readonly ILogger Log = new LoggerConfiguration().CreateLogger();

    [Fact]
    public void ActivatedDrawingsAreListedAndTheInactiveOnesClosed()
    {
        var document = IfcDocuments.Project();
        var plan = IfcDocuments.Sheet(document, "A101", "Floor Plan");
        var sections = IfcDocuments.Sheet(document, "A102", "Sections");
        var ui = new UIDocument(document);

        // Each activation makes its sheet the active view, so after the second call the plan is
        // open but inactive.
        Assert.Null(RevitOpenViews.Activate(ui, plan, Log));
        Assert.Null(RevitOpenViews.Activate(ui, sections, Log));
        var open = RevitOpenViews.List(ui, Log);
        Assert.Contains(open, v => v.Id == plan.Id.Value && !v.IsActive);
        Assert.Contains(open, v => v.Id == sections.Id.Value && v.IsActive);

        // Only the plan is inactive, so only it is closed, and the sections sheet is the one view
        // left.
        var closed = RevitOpenViews.CloseInactive(ui, Log);

        Assert.Contains(closed, v => v.Id == plan.Id.Value);
        var left = Assert.Single(RevitOpenViews.List(ui, Log));
        Assert.Equal(sections.Id.Value, left.Id);
    }

    [Fact]
    public void ATemplateCannotBeActivatedAndTheRefusalIsAnswered()
    {
        var document = IfcDocuments.Project();
        var sheet = IfcDocuments.Sheet(document, "A101", "Floor Plan");
        var template = IfcDocuments.InTransaction(document, () => sheet.CreateViewTemplate());

        string? refusal = RevitOpenViews.Activate(new UIDocument(document), template, Log);

        Assert.False(string.IsNullOrEmpty(refusal));
    }
}
