namespace GarriVik
{
    /// <summary>
    /// The shape drawn on screen to pick a region.
    /// </summary>
    public enum PickMode
    {
        Polygon,
        Rectangle,
        Circle,
        SinglePoint
    }
}
