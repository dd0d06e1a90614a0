namespace GarriVik.UI.Ribbon
{
    /// <summary>
    /// State of a toggle button; the value indexes the button's icon arrays.
    /// </summary>
    internal enum ToggleState
    {
        On = 0,
        Off = 1
    }
}
