// Stand-in for Revit's API (Autodesk.Revit.DB): a linked model's type (which document it loads) and its placed instances.
namespace Autodesk.Revit.DB;

public partial class RevitLinkType
{
    /// <summary>The linked document this type loaded; null once unloaded or closed.</summary>
    internal Document? LinkedDocument { get; set; }

    /// <summary>A link type in <paramref name="host"/> that loads <paramref name="linked"/>, named after its title.</summary>
    internal static RevitLinkType Load(Document host, Document linked)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(linked);
        var type = host.AddElement(new RevitLinkType(), BuiltInCategory.OST_RvtLinks);
        type.Name = string.IsNullOrEmpty(linked.Title) ? "Link" : linked.Title;
        type.LinkedDocument = linked;
        return type;
    }

    /// <summary>Loaded while its document is open, else NotFound.</summary>
    public LinkedFileStatus GetLinkedFileStatus()
        => LinkedDocument is { IsValidObject: true } ? LinkedFileStatus.Loaded : LinkedFileStatus.NotFound;
}

public partial class RevitLinkInstance
{
    /// <summary>Places an instance of the link type at the host's origin.</summary>
    public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.GetElement(revitLinkTypeId) is not RevitLinkType type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a Revit link type.");
        var instance = document.AddElement(new RevitLinkInstance(), BuiltInCategory.OST_RvtLinks);
        instance.SetTypeIdOnCreate(type.Id);
        instance.Name = type.Name;
        return instance;
    }
}
