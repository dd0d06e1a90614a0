// Stand-in for Revit's API (Autodesk.Revit.DB): options of an IFC export (named options as strings).
namespace Autodesk.Revit.DB;

public partial class IFCExportOptions
{
    private readonly Dictionary<string, string> _options = new(StringComparer.Ordinal);

    public IFCVersion FileVersion { get; set; } = IFCVersion.IFC4;
    public bool ExportBaseQuantities { get; set; }
    public bool WallAndColumnSplitting { get; set; }
    public int SpaceBoundaryLevel { get; set; } = 1;
    public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;

    public void AddOption(string name, string value) => _options[name] = value;
    internal string? Option(string name) => _options.TryGetValue(name, out string? value) ? value : null;
}
