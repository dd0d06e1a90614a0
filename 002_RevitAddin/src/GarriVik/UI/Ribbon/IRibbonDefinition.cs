using Autodesk.Revit.UI;

namespace GarriVik.UI.Ribbon
{
    /// <summary>
    /// An entry of a ribbon panel that adds itself to the panel.
    /// </summary>
    internal interface IRibbonDefinition
    {
        RibbonItem Create(RibbonPanel panel, string assemblyPath);
    }
}
