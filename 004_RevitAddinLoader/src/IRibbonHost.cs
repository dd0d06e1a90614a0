using System;
using Autodesk.Revit.UI;

namespace RevitAddin.Loader;

/// <summary>
/// The ribbon surface owned by the loader.
///
/// Every button lives on a tab owned by the loader, so swapping the payload never removes
/// a tab, and a button belonging to an incoming payload never has to be added to one
/// that is already running.
/// </summary>
public interface IRibbonHost
{
    /// <summary>
    /// Buttons are named by this enum, not created by the payload, because the tab and its buttons
    /// belong to the loader.
    /// </summary>
    void Bind(RibbonButton button, IExternalCommand command);

    void Update(RibbonButton button, string text, string toolTip, bool enabled, bool visible);

    void ShowWorking(RibbonButton button, bool working);

    void BindUpdatePace(string selected, bool visible, Func<string, bool> tryChange);
}

/// <summary>
/// The buttons on the loader's ribbon tab.
/// </summary>
public enum RibbonButton
{
    Cowork,
    DeleteViews,
    Pause,
    Terminate,
    Disconnect,
    AddFamilyLibrary,
    About,
    ProductTour,
    Feedback,
}
