/*
 * Pick-mode provider returning Circle, usable as ClipCmd's type argument.
 */
namespace GarriVik
{
    class PickModeCircle : IPickModeProvider
    {
        public PickMode PickMode => PickMode.Circle;
    }
}
