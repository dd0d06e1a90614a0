using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAddin;

/// <summary>Opens the authoring panel and, once it is open, requests the product tour.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class ProductTourCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var opened = new OpenPanelCommand().Execute(commandData, ref message, elements);
        // The tour is requested only once the panel has opened. A failed open is passed back
        // unchanged.
        if (opened == Result.Succeeded)
        {
            App.RequestProductTour();
        }
        return opened;
    }
}
