using Autodesk.Revit.UI;

namespace GarriVik.UI.Ribbon
{
    /// <summary>
    /// An entry a container (split button, stack, radio group) creates from its item data and then
    /// initializes.
    /// </summary>
    internal interface IRibbonItemProvider
    {
        RibbonItemData CreateItemData(string assemblyPath);
        void Initialize(RibbonItem ribbonItem, string assemblyPath);
    }
}
