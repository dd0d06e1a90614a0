using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAddin;

/// <summary>
/// The ribbon's Add Family Library: the user picks a folder of Revit families, which joins the
/// libraries Lanlafen AI loads families from.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class AddFamilyLibraryCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        App.CurrentUiApp = commandData.Application;
        // The pick happens at once; reading the libraries again goes on in the background and
        // reports to the pane.
        _ = App.AddFamilyLibraryFolder(null);
        return Result.Succeeded;
    }
}
