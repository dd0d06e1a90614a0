using System.Linq;
using Autodesk.Revit.DB;

namespace GarriVik
{
    /// <summary>
    /// The settings a pano view is shown with, kept in the view template named
    /// PanoViewTemplateName.
    /// </summary>
    internal class PanoViewProperties
    {
        public static readonly string PanoViewTemplateName = "Quabevel Pano View";

        /// <summary>
        /// Far clip distance of a new pano view (user setting, metres converted to feet at start).
        /// </summary>
        public static double DefaultFarPlaneInFeet { get; set; } = 100.0 / 0.3048;

        public View ViewTemplate { get; private set; }

        /// <summary>
        /// Creates the pano view template from the view, or updates it when it exists. Must run in
        /// a transaction.
        /// </summary>
        public static PanoViewProperties CreateFromCurrentView(View3D view)
        {
            View template = FindTemplate(view.Document);
            if (template == null)
            {
                template = view.CreateViewTemplate();
                template.Name = PanoViewTemplateName;
            }
            return new PanoViewProperties { ViewTemplate = template };
        }

        /// <summary>
        /// Gives a new pano view the pano view template, once created, and the far clip distance.
        /// Must run in a transaction.
        /// </summary>
        public static void ApplyToNewView(View3D view)
        {
            var template = FindTemplate(view.Document);
            if (template != null)
                view.ApplyViewTemplateParameters(template);
            view.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR).Set(1);
            view.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR).Set(DefaultFarPlaneInFeet);
        }

        private static View3D FindTemplate(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(v => v.IsTemplate && v.Name == PanoViewTemplateName);
    }
}
