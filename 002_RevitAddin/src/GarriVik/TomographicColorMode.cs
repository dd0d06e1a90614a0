namespace GarriVik
{
    /// <summary>
    /// How X-ray (tomographic) modes colour the points: one uniform colour or the cloud's colours.
    /// </summary>
    public enum TomographicColorMode
    {
        Uniform,
        Cloud
    }
}
