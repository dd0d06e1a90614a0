namespace RevitAddin.Update;

/// <summary>A payload the runtime has activated.</summary>
public interface IActivePayload
{
    /// <summary>Which payload is running.</summary>
    RunningPayload Identity { get; }

    /// <summary>Whether the payload is idle.</summary>
    bool IsIdle { get; }
}
