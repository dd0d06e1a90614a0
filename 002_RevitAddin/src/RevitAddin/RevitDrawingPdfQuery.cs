/*
 * Exports either the caller's listed views or every printable sheet into one combined PDF and
 * returns it base64-encoded, along with the included items and the skipped ones. Query rejects
 * non-project documents and accepts the parameters bare or wrapped in "params". It then picks the
 * explicit-ID path or the sheet path, and both fill the same ids, rows and skipped lists.
 * ExportViewsToPdf then writes into a fresh temporary folder, checks the file and its size, reads
 * it and deletes the folder. Each failure goes through Error, which reports Available false with
 * empty lists.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>
/// Exports the project's printable drawings (sheets, or a specified view list) to PDF over
/// Revit's native PDF path (<see cref="Document.Export(string, IList{ElementId}, PDFExportOptions)"/>)
/// and returns the bytes for the host to store. Returns an explicit unavailable reason rather
/// than a partial or missing PDF. Writes only inside a temporary directory and deletes it afterwards.
/// </summary>
internal static class RevitDrawingPdfQuery
{
    /// <summary>
    /// This is 33,554,432 bytes. The file length is checked against it before the file is read, so
    /// a larger PDF is never loaded or base64-encoded; the encoded text is about a third larger
    /// still.
    /// </summary>
    private const int MaxPdfBytes = 32 * 1024 * 1024;

    internal sealed record PdfExportQueryResult(
        [property: JsonPropertyName("available")] bool Available,
        [property: JsonPropertyName("reason")] string? Reason,
        [property: JsonPropertyName("basis")] string? Basis,
        [property: JsonPropertyName("pdf_base64")] string? PdfBase64,
        [property: JsonPropertyName("views")] IReadOnlyList<PdfExportViewRow> Views,
        [property: JsonPropertyName("skipped")] IReadOnlyList<PdfExportExclusion> Skipped,
        [property: JsonPropertyName("failed")] IReadOnlyList<PdfExportExclusion> Failed);

    internal sealed record PdfExportViewRow(
        [property: JsonPropertyName("view_name")] string ViewName,
        [property: JsonPropertyName("view_kind")] string ViewKind);

    internal sealed record PdfExportExclusion(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("reason")] string Reason);

    /// <summary>
    /// Rows and skipped entries gathered before the failure are dropped; only the reason reaches
    /// the caller.
    /// </summary>
    internal static PdfExportQueryResult Error(string reason) => new(
        Available: false, Reason: reason, Basis: null, PdfBase64: null,
        Views: Array.Empty<PdfExportViewRow>(), Skipped: Array.Empty<PdfExportExclusion>(),
        Failed: Array.Empty<PdfExportExclusion>());

    internal static PdfExportQueryResult Query(Document document, JsonElement payload)
    {
        if (document is null || !document.IsValidObject || document.IsFamilyDocument)
        {
            return Error("No project document is available for PDF export.");
        }

        // A non-object payload passes through unchanged, then fails the object check in
        // TryGetExplicitIds, so it falls back to exporting sheets.
        var parameters = payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("params", out var p) ? p : payload;

        var views = new List<ElementId>();
        var rows = new List<PdfExportViewRow>();
        var skipped = new List<PdfExportExclusion>();
        string basis;
        // The sheet path is used only when the array is missing or empty. A non-empty array whose
        // entries are all unusable leads to the Error below, not to a sheet export.
        if (TryGetExplicitIds(parameters, out var requested))
        {
            basis = CollectExplicitViews(document, requested, views, rows, skipped);
        }
        else
        {
            basis = CollectSheetViews(document, views, rows, skipped);
        }

        // This also covers the case where every candidate was skipped; the skipped list is not
        // returned then.
        if (views.Count == 0)
        {
            return Error("No printable sheets or views were found to export to PDF.");
        }

        return ExportViewsToPdf(document, views, basis, rows, skipped);
    }

    private static bool TryGetExplicitIds(JsonElement parameters, out JsonElement idsElement)
    {
        if (parameters.ValueKind == JsonValueKind.Object &&
            parameters.TryGetProperty("view_unique_ids", out idsElement) &&
            idsElement.ValueKind == JsonValueKind.Array &&
            idsElement.GetArrayLength() > 0)
        {
            return true;
        }

        idsElement = default;
        return false;
    }

    private static string CollectExplicitViews(
        Document document,
        JsonElement idsElement,
        List<ElementId> ids,
        List<PdfExportViewRow> rows,
        List<PdfExportExclusion> skipped)
    {
        // Entries that are not strings, and empty strings, are ignored without a skipped entry. A
        // repeated ID is added to ids and rows again.
        foreach (var item in idsElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var uniqueId = item.GetString();
            if (string.IsNullOrEmpty(uniqueId))
            {
                continue;
            }

            // A lookup that returns null, or returns an element that is not a View, is reported
            // under the raw ID because no view name is available.
            var element = document.GetElement(uniqueId);
            if (element is not View view)
            {
                skipped.Add(new PdfExportExclusion(uniqueId, "View unique ID was not found in the active document."));
                continue;
            }

            if (view.IsTemplate || !view.CanBePrinted)
            {
                skipped.Add(new PdfExportExclusion(view.Name, "View is a template or cannot be printed."));
                continue;
            }

            ids.Add(view.Id);
            rows.Add(new PdfExportViewRow(FormatLabel(view), view.ViewType.ToString()));
        }

        return "explicit";
    }

    private static string CollectSheetViews(
        Document document,
        List<ElementId> ids,
        List<PdfExportViewRow> rows,
        List<PdfExportExclusion> skipped)
    {
        // Sheets are ordered by sheet number using ordinal case-insensitive comparison, so "a101"
        // sorts before "A102". The ids list keeps this order when it is passed to Export.
        var sheets = new FilteredElementCollector(document)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase);

        foreach (var sheet in sheets)
        {
            if (sheet.IsPlaceholder || !sheet.CanBePrinted)
            {
                skipped.Add(new PdfExportExclusion(FormatLabel(sheet), "Sheet is a placeholder or cannot be printed."));
                continue;
            }

            ids.Add(sheet.Id);
            rows.Add(new PdfExportViewRow(FormatLabel(sheet), sheet.ViewType.ToString()));
        }

        return "sheets";
    }

    private static PdfExportQueryResult ExportViewsToPdf(
        Document document,
        List<ElementId> ids,
        string basis,
        List<PdfExportViewRow> rows,
        List<PdfExportExclusion> skipped)
    {
        // A fresh GUID folder ("N" format, 32 hex digits) keeps concurrent exports apart. It is
        // created before the try so that the finally block always has a folder to delete.
        var tempDir = Path.Combine(Path.GetTempPath(), "FennoRa", "pdf-export", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            // Combine with FileName "drawings" should produce a single drawings.pdf, which is the
            // file name read back below. Zoom at 100 percent prints at the views' own scale
            // instead of fitting to the paper.
            var options = new PDFExportOptions
            {
                FileName = "drawings",
                Combine = true,
                HideCropBoundaries = true,
                HideReferencePlane = true,
                HideScopeBoxes = true,
                HideUnreferencedViewTags = true,
                MaskCoincidentLines = true,
                PaperFormat = ExportPaperFormat.Default,
                ZoomType = ZoomType.Zoom,
                ZoomPercentage = 100,
            };

            var exported = document.Export(tempDir, ids, options);
            if (!exported)
            {
                return Error("Revit refused to export the requested views to PDF.");
            }

            // If Export succeeds but writes under another name, this file is absent and the error
            // below is returned.
            var pdfPath = Path.Combine(tempDir, "drawings.pdf");
            if (!File.Exists(pdfPath))
            {
                return Error("Revit wrote no PDF file for the requested views.");
            }

            var info = new FileInfo(pdfPath);
            // For example, a 40,000,000-byte file exceeds 33,554,432 and returns an error that
            // quotes the exact length.
            if (info.Length > MaxPdfBytes)
            {
                return Error($"Exported PDF ({info.Length} bytes) exceeds the 32 MB transfer limit.");
            }

            var pdfBytes = File.ReadAllBytes(pdfPath);
            return new PdfExportQueryResult(
                Available: true,
                Reason: null,
                Basis: basis,
                PdfBase64: Convert.ToBase64String(pdfBytes),
                Views: rows,
                Skipped: skipped,
                Failed: Array.Empty<PdfExportExclusion>());
        }
        catch (Exception exception)
        {
            // This catches exceptions from Export as well as from the file reads, and passes on
            // only the message.
            return Error("Native PDF export failed: " + exception.Message);
        }
        finally
        {
            // The finally block also runs after every return above. Cleanup errors are swallowed
            // so that they cannot replace the result already chosen.
            try { Directory.Delete(tempDir, recursive: true); }
            catch { /* ignore cleanup failures */ }
        }
    }

    /// <summary>
    /// Sheets are labelled by number and name, for example "A101 - Ground Floor"; other views use
    /// their name alone.
    /// </summary>
    private static string FormatLabel(View view)
    {
        if (view is ViewSheet sheet)
        {
            return sheet.SheetNumber + " - " + sheet.Name;
        }

        return view.Name;
    }
}
