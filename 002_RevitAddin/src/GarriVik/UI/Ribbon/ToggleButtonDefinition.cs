using System;
using Autodesk.Revit.UI;

namespace GarriVik.UI.Ribbon
{
    /// <summary>
    /// A push button that shows an on/off state through its icons; the icon arrays are indexed by
    /// ToggleState and OnCreated lets the caller keep the icons in step with the state.
    /// </summary>
    internal class ToggleButtonDefinition<TCommand, TAvailability> : IRibbonDefinition, IRibbonItemProvider
        where TCommand : IExternalCommand
        where TAvailability : IExternalCommandAvailability
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Tooltip { get; set; }
        public string LongDescription { get; set; }
        public string[] IconsSmall { get; set; }
        public string[] IconsLarge { get; set; }
        public string Helpfile { get; set; }
        public Action<PushButton, string[], string[]> OnCreated { get; set; }

        public RibbonItem Create(RibbonPanel panel, string assemblyPath)
        {
            var result = panel.AddItem(CreateItemData(assemblyPath));
            Initialize(result, assemblyPath);
            return result;
        }

        public RibbonItemData CreateItemData(string assemblyPath)
        {
            return new PushButtonData(Name, Label, assemblyPath, typeof(TCommand).FullName)
            {
                ToolTip = Tooltip ?? "",
                LongDescription = LongDescription ?? "",
                AvailabilityClassName = typeof(TAvailability).FullName
            };
        }

        public void Initialize(RibbonItem ribbonItem, string assemblyPath)
        {
            if (!string.IsNullOrEmpty(Helpfile))
                ribbonItem.SetContextualHelp(ResourceHelper.CreateHelp(Helpfile));

            // The icons are set by OnCreated from the current state.
            if (ribbonItem is PushButton button)
                OnCreated?.Invoke(button, IconsSmall, IconsLarge);
        }
    }
}
