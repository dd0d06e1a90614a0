namespace RevitAddin.Update;

/// <summary>
/// What the host said about the takeover it was offered.&#160; <see cref="TimedOut"/> is the
/// answer when none came back in time.
/// </summary>
public enum ReloadRaiseAnswer
{
    /// <summary>the host accepted the takeover</summary>
    Accepted,

    /// <summary>the request is pending</summary>
    Pending,

    /// <summary>the host denied the takeover</summary>
    Denied,

    /// <summary>the raise call did not come back inside its own clock</summary>
    TimedOut,
}
