using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace GarriVik.UI.Ribbon
{
    /// <summary>
    /// A combobox that appears on the ribbon
    /// </summary>
    class ComboBoxDefinition : IRibbonDefinition, IRibbonItemProvider
    {
        // Define required IRibbonDefinition members
        public string Name { get; set; }
        public string Tooltip { get; set; }
        public string LongDescription { get; set; }
        public string ItemText { get; set; }

        // Define optional IRibbonDefinition members
        public string Helpfile { get; set; }

        // Define members unique to this class
        public List<Item> Members { get; set; }

        // define delegates to communicate user/button interactions back to the ribbon controller
        public Action<ComboBox> OnCreated { get; set; }

        


        /// <summary>
        /// Create a combobox that appears on the ribbon using the information stored in the definition.
        /// </summary>
        public RibbonItem Create(RibbonPanel panel, string assemblyPath)
        {
            // AddItem returns null or another type on failure, in which case nothing is
            // initialized and null is returned.
            ComboBox ribbonItem = panel.AddItem(CreateItemData(assemblyPath)) as ComboBox;
            if (ribbonItem != null)
            {
                Initialize(ribbonItem, assemblyPath);
                return ribbonItem;
            }
            return null;
        }

        public RibbonItemData CreateItemData(string assemblyPath)
        {
            // Create a ComboBox
            ComboBoxData myComboBoxData = new ComboBoxData(Name);

            // Tooltip data
            myComboBoxData.ToolTip = Tooltip ?? string.Empty;
            myComboBoxData.LongDescription = LongDescription ?? string.Empty;
            return myComboBoxData;
        }

        public void Initialize(RibbonItem ribbonItem, string assemblyPath)
        {
            ComboBox ribbonComboBox = ribbonItem as ComboBox;
            if (ribbonComboBox == null)
                return;

            // Members must be set before Create; a null list throws here.
            foreach (var item in Members)
            {
                ComboBoxMemberData memberData = new ComboBoxMemberData(item.Name, item.Text);
                ribbonComboBox.AddItem(memberData);
            }

            // assign the help file information
            if (!string.IsNullOrEmpty(Helpfile))
                ribbonComboBox.SetContextualHelp(ResourceHelper.CreateHelp(Helpfile));

            // Raised last, so handlers see the combo box with all members and help already
            // attached.
            OnCreated?.Invoke(ribbonComboBox);
        }

        internal class Item
        {
            public string Name { get; set; }
            public string Text { get; set; }
        }
    }
}
