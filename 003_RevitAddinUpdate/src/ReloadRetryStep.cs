namespace RevitAddin.Update;

/// <summary>
/// What one tick of the reload-poll idle loop has to say.&#160;
/// <see cref="Wait"/> keeps polling; the other three end it.
/// </summary>
public enum ReloadRetryStep
{
    /// <summary>Nothing decided; poll again.</summary>
    Wait,

    /// <summary>The reload can go ahead.</summary>
    Ready,

    /// <summary>The retry cannot succeed: run out what this session has.</summary>
    Stop,

    /// <summary>A restart is required.</summary>
    RestartRequired,
}
