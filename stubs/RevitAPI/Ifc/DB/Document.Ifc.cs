// Stand-in for Revit's API (Autodesk.Revit.DB.Document): PDF export of views and sheets (a plain PDF,
// one page per view, naming the view), and the count of open link-export scopes.
using System.Globalization;
using System.IO;
using System.Text;

namespace Autodesk.Revit.DB;

public partial class Document
{
    internal int LinkExportScopes { get; set; }

    /// <summary>
    /// Unlike Revit, which prints each view's contents and applies the paper format, zoom and hide
    /// switches, this stub ignores those options and writes only each view's label on a fixed A3
    /// page.
    /// </summary>
    public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(viewIds);
        ArgumentNullException.ThrowIfNull(options);
        if (viewIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No views to export.");
        var views = new List<View>();
        foreach (ElementId id in viewIds)
        {
            if (GetElement(id) is not View view || view.IsTemplate)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {id.Value} is not a printable view.");
            views.Add(view);
        }
        Directory.CreateDirectory(folder);
        if (options.Combine)
        {
            string name = string.IsNullOrEmpty(options.FileName) ? Title : options.FileName;
            File.WriteAllBytes(Path.Combine(folder, name + ".pdf"), PdfOf(views.Select(Label).ToList()));
        }
        else
        {
            foreach (View view in views)
                File.WriteAllBytes(Path.Combine(folder, (string.IsNullOrEmpty(options.FileName) ? Label(view) : options.FileName + "-" + Label(view)) + ".pdf"), PdfOf([Label(view)]));
        }
        return true;
    }

    private static string Label(View view) => view is ViewSheet sheet ? sheet.SheetNumber + " - " + sheet.Name : view.Name;

    /// <summary>The plainest PDF 1.4: one A3 page per label, the label written on it.</summary>
    private static byte[] PdfOf(IReadOnlyList<string> labels)
    {
        var objects = new List<string>();
        int pages = labels.Count;
        // 1 catalog, 2 pages, 3 font, then per page: page object and its content stream.
        objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
        objects.Add("<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{4 + 2 * i} 0 R")) + $"] /Count {pages} >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        for (int i = 0; i < pages; i++)
        {
            string text = labels[i].Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            string stream = $"BT /F1 18 Tf 40 800 Td ({text}) Tj ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1191 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(stream)} >>\nstream\n{stream}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
            pdf.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
        pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets) pdf.Append(CultureInfo.InvariantCulture, $"{offset:D10} 00000 n \n");
        pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
