namespace RevitAddin.Core;

/// <summary>
/// DesignOriginated is value 0, so an unset intent counts as design-originated.
/// </summary>
public enum WriteIntent
{
    DesignOriginated,
    HumanOriginated,
}
