using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using UIComponents;

namespace GarriVik
{

    /// <summary>
    /// Wraps one Revit document for family, material and naming lookups; every instance method
    /// queries only the document passed to the constructor.
    /// </summary>
    public class DocumentUtils
    {
        private Document m_doc;

        public DocumentUtils(Document doc)
        {
            m_doc = doc;
        }

        /// <summary>
        /// Returns the first symbol whose name matches ignoring case, or null when none does; the
        /// family name is not checked, so two families with a same-named type give whichever the
        /// collector yields first.
        /// </summary>
        public FamilySymbol GetFamilySymbol(String familySymbolName)
        {
            var collector = new FilteredElementCollector(m_doc)
                .OfClass(typeof(FamilySymbol));

            foreach (FamilySymbol symbol in collector)
            {
                if (symbol.Name.Equals(familySymbolName, StringComparison.OrdinalIgnoreCase))
                {
                    return symbol;
                }
            }

            return null; // Family symbol not found
        }


        /// <summary>
        /// Loads the symbol from a file named after it in the assets folder beside this assembly,
        /// so the symbol name must equal the .rfa file name; must run inside an open transaction
        /// because it changes the document.
        /// </summary>
        public FamilySymbol LoadFamilySymbol(string familySymbolName)
        {
            if (String.IsNullOrEmpty(familySymbolName)) throw new ArgumentException("Family symbol name cannot be null or empty.");

            FamilySymbol symbol;
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            string assemblyFolder = System.IO.Path.GetDirectoryName(assemblyPath);
            // For "Pano" the path becomes "<assembly folder>\assets\Pano.rfa".
            string filePath = assemblyFolder + @"\assets\" + familySymbolName + @".rfa";

            if (!System.IO.File.Exists(filePath))
            {
                throw new System.IO.FileNotFoundException("The family symbol file could not be found.", filePath);
            }

            // Both the return value and the out symbol are checked, since a false result or a null
            // symbol each mean nothing usable was loaded.
            if (!m_doc.LoadFamilySymbol(filePath, familySymbolName, new PanoFamilyLoadOptions(), out symbol) || symbol == null)
            {
                throw new InvalidOperationException("The family symbol file is invalid or cannot be loaded.");
            }
            return symbol;
        }

        /// <summary>
        /// Gets a material by its name from the current Revit document.
        /// </summary>
        /// <param name="name">The name of the material to find.</param>
        /// <returns>The Material element with the specified name, or null if not found.</returns>
        public Material GetMaterial(string name)
        {
            // Case-insensitive match; the first material found wins if several differ only in
            // case.
            var material = new FilteredElementCollector(m_doc)
                    .OfClass(typeof(Material))
                    .Cast<Material>()
                    .FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            return material;
        }

        /// <summary>
        /// Assigns a specified material to a given Revit element.
        /// </summary>
        /// <param name="element">The element to which the material should be assigned.</param>
        /// <param name="material">The material to assign to the element.</param>
        /// <returns>True if the material was successfully assigned; otherwise, false.</returns>
        public bool AssignMaterial(FamilyInstance element, Material material)
        {
            if (material == null || element == null) return false;

            // Only a parameter literally named "Material" on the instance is used; a type-level
            // material parameter is not reached, and false is returned when the family lacks it.
            var param = element.LookupParameter("Material");
            if (param == null) return false;

            bool result = param.Set(material.Id);
            return result;
        }

        /// <summary>
        /// Sanitizes a PointCloudModel name to create a valid Revit TypeName.
        /// Revit TypeNames (the identifiers for types) have some restrictions:
        /// They cannot contain certain characters like: :, {, }, [, ], |, ;, <, >, ?, /, \\.
        /// This method replaces those invalid characters with hyphens and trims surrounding whitespace.
        /// </summary>
        public static string CreateValidTypeIdentifier(PointCloudModel pc)
        {
            // Combine InternalName and Name to create a temporary, potentially valid name.
            var correctName = pc.Name + (pc.InternalName != null ? $" ({pc.InternalName})" : "");

            // Define a regex pattern for characters that are invalid in Revit TypeNames.
            // Invalid characters include: / \ : { } [ ] | ; < > ?
            string invalidCharsPattern = @"[/\\\\:{}\[\]|;<>\?]";

            // Replace all invalid characters in the correctName with a hyphen.
            correctName = Regex.Replace(correctName, invalidCharsPattern, "-");

            // Trim any leading or trailing whitespace that might result from the original name.
            correctName = correctName.Trim();

            // For Name "Scan A/B" with InternalName "x:1" the result is "Scan A-B (x-1)"; a null
            // InternalName adds no suffix.
            return correctName;
        }

        /// <summary>
        /// Mutates existingNames by adding the returned name, so repeated calls with the same set
        /// never hand out a duplicate; comparison follows the set's own comparer.
        /// </summary>
        public static string CreateUniqueName(string defaultName, HashSet<string> existingNames)
        {

            // Numbering starts at 2 for the first clash: with "Cloud" and "Cloud 2" taken, the
            // result is "Cloud 3".
            int index = 1;
            string newName = defaultName;

            // Check for the uniqueness of the new name
            while (existingNames.Contains(newName))
            {
                // Increment the index and add the new name
                index++;
                newName = string.Format("{0} {1}", defaultName, index);
            }

            // The name is not taken, so add it to the list
            existingNames.Add(newName);
            return newName;
        }
    }

    public static class ViewUtils
    {
        /// <summary>
        /// Returns null when the view is not open in any tab of this UI document.
        /// </summary>
        public static UIView GetCorrespondingUIView(UIDocument uiDoc, ElementId viewId)
        {
            UIView uiView = null;
            var openUIViews = uiDoc.GetOpenUIViews();
            foreach (var uv in openUIViews)
            {
                if (uv.ViewId == viewId)
                {
                    uiView = uv;
                    break;
                }
            }
            return uiView;
        }
    }
}
