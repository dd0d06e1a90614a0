// Stand-in for the Revit host program: reads an .addin registration, as the host does at startup.
using System.Xml.Linq;

/// <summary>One AddIn entry of a registration: what to load and under which id.</summary>
public sealed record AddinRegistration(string Type, string Name, string AssemblyPath, Guid AddInId, string FullClassName)
{
    /// <summary>
    /// Every AddIn entry of the file. A relative Assembly path is taken from the registration's
    /// own folder, as the host does.
    /// </summary>
    public static IReadOnlyList<AddinRegistration> Read(string addinPath)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(addinPath))!;
        var root = XDocument.Load(addinPath).Root
            ?? throw new InvalidDataException($"'{addinPath}' is empty.");
        if (root.Name.LocalName != "RevitAddIns")
        {
            throw new InvalidDataException($"'{addinPath}' is not a Revit add-in registration (root <{root.Name.LocalName}>).");
        }
        return [.. root.Elements("AddIn").Select(addIn => new AddinRegistration(
            (string?)addIn.Attribute("Type") ?? throw new InvalidDataException("An AddIn has no Type."),
            (string?)addIn.Element("Name") ?? string.Empty,
            Path.GetFullPath(Path.Combine(folder, Required(addIn, "Assembly"))),
            Guid.Parse(Required(addIn, "AddInId")),
            Required(addIn, "FullClassName")))];
    }

    private static string Required(XElement addIn, string element) =>
        ((string?)addIn.Element(element))?.Trim() is { Length: > 0 } value
            ? value
            : throw new InvalidDataException($"An AddIn has no <{element}>.");
}
