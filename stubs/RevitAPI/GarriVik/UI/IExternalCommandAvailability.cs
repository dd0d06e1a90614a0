// Stand-in for Revit's API (Autodesk.Revit.UI): decides whether a command's button can be pressed now.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public interface IExternalCommandAvailability
{
    bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
}
