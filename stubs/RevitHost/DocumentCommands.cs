// Stand-in for the Revit host program: the typed commands that make, open, save and list documents.
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

public static class DocumentCommands
{
    /// <summary>Runs a document command; false when the verb is not one of them.</summary>
    public static bool TryRun(UIApplication app, string verb, string[] args, TextWriter output)
    {
        switch (verb.ToLowerInvariant())
        {
            case "new": Guarded(output, () => New(app, output)); return true;
            case "open": Guarded(output, () => Open(app, args, output)); return true;
            case "save": Guarded(output, () => Save(app, args, output)); return true;
            case "list": Guarded(output, () => List(app, args, output)); return true;
            default: return false;
        }
    }

    private static void Guarded(TextWriter output, Action run)
    {
        try
        {
            run();
        }
        catch (Exception ex)
        {
            output.WriteLine($"error: {ex.Message}");
        }
    }

    private static void New(UIApplication app, TextWriter output)
    {
        Document document = app.Application.NewProjectDocument(UnitSystem.Metric);
        app.ActivateDocument(document);
        int levels = document.AllElements.OfType<Level>().Count();
        output.WriteLine($"new document '{document.Title}' with {levels} level(s), active");
    }

    private static void Open(UIApplication app, string[] args, TextWriter output)
    {
        if (args.Length == 0)
        {
            output.WriteLine("usage: open <path>");
            return;
        }
        UIDocument opened = app.OpenAndActivateDocument(string.Join(' ', args));
        output.WriteLine($"opened '{opened.Document.Title}' ({opened.Document.PathName}), {opened.Document.AllElements.Count()} element(s), active");
    }

    private static void Save(UIApplication app, string[] args, TextWriter output)
    {
        Document? document = app.ActiveUIDocument?.Document;
        if (document is null)
        {
            output.WriteLine("no active document");
            return;
        }
        if (args.Length > 0)
            document.SaveAs(string.Join(' ', args), new SaveAsOptions { OverwriteExistingFile = true });
        else if (string.IsNullOrEmpty(document.PathName))
        {
            output.WriteLine("the document has no file yet: save <path>");
            return;
        }
        else
            document.Save();
        output.WriteLine($"saved '{document.Title}' to {document.PathName}");
    }

    private static void List(UIApplication app, string[] args, TextWriter output)
    {
        Document? document = app.ActiveUIDocument?.Document;
        if (document is null)
        {
            output.WriteLine("no active document");
            return;
        }
        output.WriteLine($"document '{document.Title}'{(document.PathName.Length > 0 ? " (" + document.PathName + ")" : string.Empty)}");
        foreach (Element element in document.AllElements.OrderBy(e => e.Id.Value))
        {
            string category = element.Category?.Name ?? "-";
            output.WriteLine($"  {element.Id} {element.GetType().Name} [{category}] \"{element.Name}\"");
            foreach (ParameterSlot slot in element.ParameterSlots.Where(s => s.Value is not null).OrderBy(s => s.Name, StringComparer.Ordinal))
                output.WriteLine($"      {slot.Name} = {Show(slot.Value)}");
            foreach (string line in DescribeStorage(element)) output.WriteLine("      " + line);
        }
    }

    private static string Show(object? value) => value switch
    {
        null => "(none)",
        string s => "\"" + s + "\"",
        double d => d.ToString("0.######", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    private static IEnumerable<string> DescribeStorage(Element element) => element.DescribeStorage();
}
