/*
 * Holds shared constants and defaults used across the add-in.
 */
namespace GarriVik
{
    class Globals
    {
        /// <summary>
        /// Multiply meters by this to get feet; 2 m gives about 6.56 ft.
        /// </summary>
        public static readonly double ScaleMetersToFeet = 1.0 / 0.3048; 
        public static readonly int MaxPointCount = 12000000;

        public static string PickPointFamilySymbolName = "quabevelPoint3d";

        public static System.Windows.Media.Color ColorTomographicDefault = System.Windows.Media.Color.FromRgb(102, 102, 102);
    }
}
