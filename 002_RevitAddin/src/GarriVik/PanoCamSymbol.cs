/*
 * Plain mutable record with public fields and no behavior; each field starts at null or zero until
 * a caller fills it.
 */
using System.Drawing.Imaging;
using System.IO;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

using Logging;

using CLI;

namespace GarriVik
{
    public class PanoCamSymbol
    {
        public ElementId ElementId = null;
        public ElementId PointCloudId = null;
        public XYZ Position = null;
        public int SelectionCount = 0;
        public string Path = null;
    }

}
