// Stand-in for Revit's API (Autodesk.Revit.DB): a named placement of the project in shared coordinates.
namespace Autodesk.Revit.DB;

public partial class ProjectLocation : Element
{
    protected ProjectLocation() { }

    internal static ProjectLocation Make(Document document, string name)
    {
        var location = document.AddElement(new ProjectLocation());
        location.Data["Name"] = name;
        location.Data["Position"] = new ProjectPosition(0, 0, 0, 0);
        return location;
    }

    public ProjectPosition GetProjectPosition(XYZ point)
    {
        ProjectPosition origin = Get<ProjectPosition>("Position") ?? new ProjectPosition(0, 0, 0, 0);
        // Shared coordinates of a project point: rotate by the angle to true north, then add the offset.
        double cos = Math.Cos(origin.Angle), sin = Math.Sin(origin.Angle);
        return new ProjectPosition(origin.EastWest + point.X * cos - point.Y * sin, origin.NorthSouth + point.X * sin + point.Y * cos,
            origin.Elevation + point.Z, origin.Angle);
    }

    public void SetProjectPosition(XYZ point, ProjectPosition position)
    {
        double cos = Math.Cos(position.Angle), sin = Math.Sin(position.Angle);
        Set("Position", new ProjectPosition(position.EastWest - (point.X * cos - point.Y * sin),
            position.NorthSouth - (point.X * sin + point.Y * cos), position.Elevation - point.Z, position.Angle));
    }

    public SiteLocation? GetSiteLocation() => Document.SiteLocation;
}
