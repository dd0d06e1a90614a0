/*
 * Builds one Revit ribbon button from settable text, icon and help properties. The command and
 * availability classes are given as type parameters and passed to Revit by full type name, so
 * Revit can load them from the assembly at assemblyPath. CreateItemData turns the properties into
 * button data. Create adds that data to a panel and attaches help. Initialize only attaches help
 * to an item that already exists.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace GarriVik.UI.Ribbon
{
    internal class PushButtonDefinition<TCommand, TAvailability> : IRibbonDefinition, IRibbonItemProvider
        where TCommand : IExternalCommand
        where TAvailability : IExternalCommandAvailability
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Tooltip { get; set; }
        public string LongDescription { get; set; }
        public string IconSmall { get; set; }
        public string IconLarge { get; set; }
        public string Helpfile { get; set; }
        public bool ToggleBehavior { get; set; }

        public RibbonItem Create(RibbonPanel panel, string assemblyPath)
        {
            // The panel builds the actual button from the data; help can only be set on the
            // returned item, so it is applied afterwards.
            var result = panel.AddItem(CreateItemData(assemblyPath));
            if (!string.IsNullOrEmpty(Helpfile))
                result.SetContextualHelp(ResourceHelper.CreateHelp(Helpfile));
            return result;
        }

        public RibbonItemData CreateItemData(string assemblyPath)
        {
            // Toggle data is what RadioButtonGroupDefinition accepts from its children; it ignores
            // push button data.
            if (ToggleBehavior)
            {
                // A null tooltip or description becomes an empty string, and an empty or null icon
                // name leaves the image null instead of loading a resource.
                var result = new ToggleButtonData(Name, Label, assemblyPath, typeof(TCommand).FullName)
                {
                    ToolTip = Tooltip ?? "",
                    LongDescription = LongDescription ?? "",
                    LargeImage = string.IsNullOrEmpty(IconLarge) ? null : ResourceHelper.LoadBitmapFromResource(IconLarge),
                    Image = string.IsNullOrEmpty(IconSmall) ? null : ResourceHelper.LoadBitmapFromResource(IconSmall),
                    AvailabilityClassName = typeof(TAvailability).FullName
                };

                return result;
            }
            else
            {
                var result = new PushButtonData(Name, Label, assemblyPath, typeof(TCommand).FullName)
                {
                    ToolTip = Tooltip ?? "",
                    LongDescription = LongDescription ?? "",
                    LargeImage = string.IsNullOrEmpty(IconLarge) ? null : ResourceHelper.LoadBitmapFromResource(IconLarge),
                    Image = string.IsNullOrEmpty(IconSmall) ? null : ResourceHelper.LoadBitmapFromResource(IconSmall),
                    AvailabilityClassName = typeof(TAvailability).FullName
                };

                return result;
            }
        }

        /// <summary>
        /// Sets up an existing ribbon item without changing its label, tooltip or images; only the
        /// contextual help is applied, and only when Helpfile is set.
        /// </summary>
        public void Initialize(RibbonItem ribbonItem, string assemblyPath)
        {
            if (!string.IsNullOrEmpty(Helpfile))
                ribbonItem.SetContextualHelp(ResourceHelper.CreateHelp(Helpfile));
        }
    }
}
