/*
 * Pick-mode provider returning Polygon, usable as ClipCmd's type argument.
 */
namespace GarriVik
{
    class PickModePolygon : IPickModeProvider
    {
        public PickMode PickMode => PickMode.Polygon;
    }
}
