namespace RevitAddin.Update;

/// <summary>Activates payload candidates and deactivates running payloads.</summary>
public interface IPayloadRuntime
{
    /// <summary>Activates the given candidate.</summary>
    IActivePayload Activate(PayloadCandidate candidate);

    /// <summary>Deactivates an active payload; the result tracks its unload.</summary>
    PendingUnload Deactivate(IActivePayload active);
}
