namespace RevitAddin.Core;

/// <summary>
/// DesignOriginated is value 0, so an unset intent counts as design-originated.
/// </summary>
public enum WriteIntent
{
    DesignOriginated,
    HumanOriginated,
    /// <summary>A recovery: the design's current values are written whatever the live and last-written values say.</summary>
    RecoverCurrent,
}
