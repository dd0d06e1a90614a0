namespace GarriVik
{
    /// <summary>
    /// Names the pick shape a generic command uses (see ClipCmd&lt;T&gt;).
    /// </summary>
    interface IPickModeProvider
    {
        PickMode PickMode { get; }
    }
}
