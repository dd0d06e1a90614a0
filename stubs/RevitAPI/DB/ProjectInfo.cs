// Stand-in for Revit's API (Autodesk.Revit.DB): the project information element (one per document).
namespace Autodesk.Revit.DB;

public partial class ProjectInfo : Element
{
    protected ProjectInfo() { }

    internal static ProjectInfo Make(Document document)
    {
        var info = document.AddElement(new ProjectInfo(), BuiltInCategory.OST_ProjectInformation);
        info.Data["Name"] = "Project Information";
        info.DeclareParameter("Project Name", StorageType.String, "Project Name");
        info.DeclareParameter("Project Number", StorageType.String, "Project Number");
        info.DeclareParameter("Client Name", StorageType.String, "Owner");
        info.DeclareParameter("Project Address", StorageType.String, "Enter address here");
        info.DeclareParameter("Building Name", StorageType.String, string.Empty);
        return info;
    }

    public override string Name
    {
        get => LookupParameter("Project Name")?.AsString() ?? string.Empty;
        set => LookupParameter("Project Name")?.Set(value);
    }

    public string Number { get => LookupParameter("Project Number")?.AsString() ?? string.Empty; set => LookupParameter("Project Number")?.Set(value); }
    public string ClientName { get => LookupParameter("Client Name")?.AsString() ?? string.Empty; set => LookupParameter("Client Name")?.Set(value); }
    public string Address { get => LookupParameter("Project Address")?.AsString() ?? string.Empty; set => LookupParameter("Project Address")?.Set(value); }
    public string BuildingName { get => LookupParameter("Building Name")?.AsString() ?? string.Empty; set => LookupParameter("Building Name")?.Set(value); }
}
