/*
 * Builds a Revit radio button group and fills it with the toggle buttons built by its Items.
 * OnCreated is then called with the finished group.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;

namespace GarriVik.UI.Ribbon
{
    internal class RadioButtonGroupDefinition : IRibbonDefinition, IRibbonItemProvider
    {
        public List<IRibbonItemProvider> Items { get; set; }
        public string Name { get; set; }
        public Action<RadioButtonGroup> OnCreated { get; set; }

        public RibbonItem Create(RibbonPanel panel, string assemblyPath)
        {
            // If the panel does not return a RadioButtonGroup, nothing is added and null is
            // returned.
            if (panel.AddItem(CreateItemData(assemblyPath)) is RadioButtonGroup result)
            {
                foreach (var item in Items)
                {
                    // Any item whose data is not ToggleButtonData is skipped silently, so a
                    // PushButtonDefinition child appears only when ToggleBehavior is true.
                    if (item.CreateItemData(assemblyPath) is ToggleButtonData data)
                        result.AddItem(data);
                }

                // Runs after all children are added, so the callback sees the complete group.
                OnCreated?.Invoke(result);
                return result;
            }

            return null;
        }

        public RibbonItemData CreateItemData(string assemblyPath)
        {
            return new RadioButtonGroupData(Name);
        }

        public void Initialize(RibbonItem ribbonItem, string assemblyPath)
        {
        }
    }
}
