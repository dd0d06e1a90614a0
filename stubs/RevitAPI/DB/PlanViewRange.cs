// Stand-in for Revit's API (Autodesk.Revit.DB): the view range of a plan (cut plane, top, bottom, depth).
namespace Autodesk.Revit.DB;

public partial class PlanViewRange : IStoredValue
{
    private readonly Dictionary<PlanViewPlane, (ElementId Level, double Offset)> _planes = new();

    internal PlanViewRange(ElementId levelId, double elevation)
    {
        // elevation is ignored: every plane starts on levelId at these offsets in feet, and
        // UnderlayBottom gets no entry, so reading that plane throws KeyNotFoundException.
        _planes[PlanViewPlane.TopClipPlane] = (levelId, 7.5);
        _planes[PlanViewPlane.CutPlane] = (levelId, 4.0);
        _planes[PlanViewPlane.BottomClipPlane] = (levelId, 0.0);
        _planes[PlanViewPlane.ViewDepthPlane] = (levelId, 0.0);
    }

    private PlanViewRange() { }

    public ElementId GetLevelId(PlanViewPlane planViewPlane) => _planes[planViewPlane].Level;
    public double GetOffset(PlanViewPlane planViewPlane) => _planes[planViewPlane].Offset;
    public void SetLevelId(PlanViewPlane planViewPlane, ElementId levelId) => _planes[planViewPlane] = (levelId, _planes[planViewPlane].Offset);
    public void SetOffset(PlanViewPlane planViewPlane, double offset) => _planes[planViewPlane] = (_planes[planViewPlane].Level, offset);

    internal PlanViewRange Copy()
    {
        var copy = new PlanViewRange();
        foreach (var (plane, value) in _planes) copy._planes[plane] = value;
        return copy;
    }

    void IStoredValue.WriteStored(System.Text.Json.Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        foreach (var (plane, (level, offset)) in _planes)
        {
            writer.WriteStartArray(plane.ToString());
            writer.WriteNumberValue(level.Value);
            writer.WriteNumberValue(offset);
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }

    internal static object ReadStored(System.Text.Json.JsonElement json)
    {
        var range = new PlanViewRange();
        foreach (System.Text.Json.JsonProperty p in json.EnumerateObject())
            range._planes[Enum.Parse<PlanViewPlane>(p.Name)] = (new ElementId(p.Value[0].GetInt64()), p.Value[1].GetDouble());
        return range;
    }
}
