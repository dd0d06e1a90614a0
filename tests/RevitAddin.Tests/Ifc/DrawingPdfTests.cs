/*
 * Checks the drawing PDF query against fresh projects. With an empty payload every sheet is
 * printed, and with view_unique_ids only the views that are found are printed. A project with no
 * sheets gets a reason instead of a PDF. Results are judged by basis, view names, skipped ids, and
 * the pages counted in the decoded PDF bytes.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace RevitAddin.Tests.Ifc;

/// <summary>The drawings of a stand-in project exported to PDF through the add-in's drawing PDF query.</summary>
public sealed class DrawingPdfTests
{
    private static JsonElement Payload(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Splits on "/Type /Page " with its trailing space, so "/Type /Pages" tree nodes do not count;
    /// n matches give n + 1 pieces, so two page objects give 3 pieces and a count of 2.
    /// </summary>
    private static int PageCount(string base64)
        => Encoding.ASCII.GetString(Convert.FromBase64String(base64)).Split("/Type /Page ").Length - 1;

    [Fact]
    public void EverySheetIsExportedToOnePdfInSheetNumberOrder()
    {
        var document = IfcDocuments.Project();
        // A102 is added before A101, so the expected order shows sorting by sheet number rather
        // than by creation.
        IfcDocuments.Sheet(document, "A102", "Sections");
        IfcDocuments.Sheet(document, "A101", "Floor Plan");

        var result = RevitDrawingPdfQuery.Query(document, Payload("{}"));

        Assert.True(result.Available, result.Reason);
        Assert.Equal("sheets", result.Basis);
        Assert.Equal(["A101 - Floor Plan", "A102 - Sections"], result.Views.Select(v => v.ViewName));
        Assert.Equal(2, PageCount(result.PdfBase64!));
        Assert.Contains("(A101 - Floor Plan) Tj", Encoding.ASCII.GetString(Convert.FromBase64String(result.PdfBase64!)));
    }

    [Fact]
    public void AnUnknownViewIdIsSkippedAndTheFoundOnesAreExported()
    {
        var document = IfcDocuments.Project();
        var sheet = IfcDocuments.Sheet(document, "A101", "Floor Plan");

        var result = RevitDrawingPdfQuery.Query(document,
            Payload($"{{\"params\":{{\"view_unique_ids\":[\"{sheet.UniqueId}\",\"missing-view\"]}}}}"));

        Assert.True(result.Available, result.Reason);
        Assert.Equal("explicit", result.Basis);
        var skipped = Assert.Single(result.Skipped);
        Assert.Equal("missing-view", skipped.Name);
        Assert.Equal(1, PageCount(result.PdfBase64!));
    }

    [Fact]
    public void AProjectWithoutPrintableDrawingsGivesAReasonInsteadOfAPdf()
    {
        var document = IfcDocuments.Project();

        var result = RevitDrawingPdfQuery.Query(document, Payload("{}"));

        Assert.False(result.Available);
        Assert.Null(result.PdfBase64);
        Assert.Contains("No printable sheets", result.Reason);
    }
}
