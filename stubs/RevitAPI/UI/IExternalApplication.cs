// Stand-in for Revit's API (Autodesk.Revit.UI): the entry point an .addin registration of type Application names.
namespace Autodesk.Revit.UI;

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);

    Result OnShutdown(UIControlledApplication application);
}
