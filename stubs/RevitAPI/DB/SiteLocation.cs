// Stand-in for Revit's API (Autodesk.Revit.DB): the site's place on earth (latitude/longitude in radians).
namespace Autodesk.Revit.DB;

public partial class SiteLocation : Element
{
    protected SiteLocation() { }

    internal static SiteLocation Make(Document document)
    {
        var site = document.AddElement(new SiteLocation());
        site.Data["Name"] = "Site";
        site.Data["PlaceName"] = "Helsinki, Finland";
        site.Data["Latitude"] = 60.1699 * Math.PI / 180;
        site.Data["Longitude"] = 24.9384 * Math.PI / 180;
        site.Data["TimeZone"] = 2.0;
        return site;
    }

    public string PlaceName { get => Get<string>("PlaceName") ?? string.Empty; set => Set("PlaceName", value); }
    public double Latitude { get => Get<double>("Latitude"); set => Set("Latitude", value); }
    public double Longitude { get => Get<double>("Longitude"); set => Set("Longitude", value); }
    public double Elevation { get => Get<double>("Elevation"); set => Set("Elevation", value); }
    public double TimeZone { get => Get<double>("TimeZone"); set => Set("TimeZone", value); }
    public string GeoCoordinateSystemId => Get<string>("GeoCoordinateSystemId") ?? string.Empty;
    public string GeoCoordinateSystemDefinition => Get<string>("GeoCoordinateSystemDefinition") ?? string.Empty;
}
