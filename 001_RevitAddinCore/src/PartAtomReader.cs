namespace RevitAddin.Core;

using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Reads the part types listed in a family's <c>PartAtom.xml</c> — a list of types that exists without loading the family.
/// </summary>
public static class PartAtomReader
{
    // The scheme that marks the Revit category entry.
    private const string RevitGroupingScheme = "adsk:revit:grouping";

    /// <summary>
    /// The category term under <see cref="RevitGroupingScheme"/>, the part titles, and whether every title is a real type name.
    /// When <c>Printable</c> is false the type list is empty.
    /// </summary>
    /// <exception cref="FormatException"><paramref name="xml"/> is not well-formed XML, has no root element, or has no Revit category.</exception>
    public static (string Title, IReadOnlyList<string> Types, bool Printable) Parse(string xml)
    {
        XElement root = Load(xml);

        // Elements are matched by local name only, so any namespace prefix works. Categories with
        // an empty term are skipped, and the first non-empty Revit term wins.
        string title = root.Descendants().Where(element => element.Name.LocalName == "category" && ChildText(element, "scheme") == RevitGroupingScheme)
            .Select(element => ChildText(element, "term"))
            .FirstOrDefault(term => term.Length > 0) ?? throw new FormatException("PartAtom has no Revit category.");
        // A part without a title child yields "". That still counts as a type and makes the list
        // unprintable.
        List<string> types = root.Descendants().Where(element => element.Name.LocalName == "part").Select(part => ChildText(part, "title")).ToList();
        // One empty or 32-hex title, or no parts at all, makes the whole list unprintable. The
        // list is all-or-nothing.
        bool printable = types.Count > 0 && types.All(title => title.Length > 0 && !UnnamedTypeTitle.IsMatch(title));
        return (title, printable ? types : new List<string>(), printable);
    }

    /// <summary>The first parseable year in a <c>design-file</c> element's <c>product-version</c> child, or <c>null</c> when there is none.</summary>
    public static int? SavedInRevitVersion(string xml)
    {
        XElement root = Load(xml);
        // NumberStyles.None allows digits only, with no sign or separators. "2024" parses, but
        // "2024.1" does not, so the next design-file is tried.
        return root.Descendants().Where(element => element.Name.LocalName == "design-file").Select(designFile => ChildText(designFile, "product-version"))
            .Select(text => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int year) ? (int?)year : null)
            .FirstOrDefault(year => year is not null);
    }

    private static XElement Load(string xml)
    {
        // Prohibit DTDs and resolve nothing the markup points at.
        XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using XmlReader reader = XmlReader.Create(new StringReader(xml), settings);
        return XDocument.Load(reader).Root ?? throw new FormatException("PartAtom XML has no root element.");
    }

    /// <summary>
    /// Value concatenates all descendant text of the child. A missing child gives "" rather than
    /// null.
    /// </summary>
    private static string ChildText(XElement parent, string localName) =>
        parent.Elements().FirstOrDefault(child => child.Name.LocalName == localName)?.Value.Trim() ?? "";

    // A 32-hex-character title is an identifier, not a type name.
    private static readonly Regex UnnamedTypeTitle = new("^[0-9a-fA-F]{32}$", RegexOptions.Compiled);
}
