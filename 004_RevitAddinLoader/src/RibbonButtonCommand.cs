using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAddin.Loader;

/// <summary>
/// What Revit runs when a loader ribbon button is pressed: the press goes to the loader's ribbon,
/// which runs the payload's bound command, or says the add-in is updating while none is bound.
/// Revit creates each button's class by its full name from the loader's assembly.
/// </summary>
public abstract class RibbonButtonCommand(RibbonButton button) : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // Revit offers the button only once the ribbon is built, so this stays a guard.
        if (LoaderRibbon.Current is not { } ribbon)
        {
            message = "The Lanlafen AI ribbon is not built.";
            return Result.Failed;
        }
        return ribbon.Execute(button, commandData, ref message, elements);
    }
}
