/*
 * Shows a modal Revit task dialog whose heading is fixed and whose body comes from
 * HelpPrompts.AboutDetails, given two informational version strings, with the legal notices in the
 * footer.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAddin;

/// <summary>
/// The add-in's identity, versions and trademark notices in one dialog — the
/// ribbon's "About" button points here.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class AboutCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        new TaskDialog("About Lanlafen AI")
        {
            MainInstruction = "Lanlafen AI for Revit",
            MainContent = RevitAddin.Core.HelpPrompts.AboutDetails(
                App.InformationalVersion(typeof(App)),
                App.InformationalVersion(typeof(RevitAddin.Loader.IPayloadHost))),
            FooterText = "All use of this Software is subject to the Terms of Use in the "
                         + "Software License Agreement accepted upon installation of this Software "
                         + "and/or packaged with the Software.\n\n"
                         + "Lanlafen AI is a registered trademark of Lanlafen AI Corporation. "
                         + "All other brand names, product names or trademarks belong to their "
                         + "respective holders.\n\n"
                         + "Autodesk and Revit are registered trademarks of Autodesk, Inc. in the "
                         + "USA and other countries. Lanlafen AI is not affiliated with, endorsed by, "
                         + "or sponsored by Autodesk, Inc.",
        }.Show();
        // The dialog offers nothing to choose, so the command reports success however the user
        // closes it.
        return Result.Succeeded;
    }
}
