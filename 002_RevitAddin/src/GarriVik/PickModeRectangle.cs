/*
 * Pick-mode provider returning Rectangle, usable as ClipCmd's type argument.
 */
namespace GarriVik
{
    class PickModeRectangle : IPickModeProvider
    {
        public PickMode PickMode => PickMode.Rectangle;
    }
}
