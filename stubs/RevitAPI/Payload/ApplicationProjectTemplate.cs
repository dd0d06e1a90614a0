// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices): the default project template Revit's
// Options (File Locations) name; empty until the host's settings set one.
namespace Autodesk.Revit.ApplicationServices;

public partial class Application
{
    public string DefaultProjectTemplate { get; set; } = string.Empty;
}
