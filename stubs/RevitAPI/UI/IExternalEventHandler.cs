// Stand-in for Revit's API (Autodesk.Revit.UI): the work an ExternalEvent runs in the host's API context.
namespace Autodesk.Revit.UI;

public interface IExternalEventHandler
{
    void Execute(UIApplication app);

    string GetName();
}
