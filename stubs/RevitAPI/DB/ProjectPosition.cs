// Stand-in for Revit's API (Autodesk.Revit.DB): a position in shared coordinates (feet, radians).
namespace Autodesk.Revit.DB;

public partial class ProjectPosition : IStoredValue
{
    public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
    {
        EastWest = eastWest;
        NorthSouth = northSouth;
        Elevation = elevation;
        Angle = angle;
    }

    public double EastWest { get; set; }
    public double NorthSouth { get; set; }
    public double Elevation { get; set; }
    public double Angle { get; set; }

    void IStoredValue.WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(EastWest);
        writer.WriteNumberValue(NorthSouth);
        writer.WriteNumberValue(Elevation);
        writer.WriteNumberValue(Angle);
        writer.WriteEndArray();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
        => new ProjectPosition(json[0].GetDouble(), json[1].GetDouble(), json[2].GetDouble(), json[3].GetDouble());
}
