namespace RevitAddin.Core;

/// <summary>
/// The design's phases and the phases last synced per element, which the phase reader and writer
/// consult and record.
/// </summary>
public interface IPhaseSyncState
{
    /// <summary>The current design's project phase list, or null with no design.</summary>
    IReadOnlyList<string>? DesignProjectPhases { get; }

    /// <summary>The phases the design states for a binding key.</summary>
    PhaseNames DesignPhasesFor(string bindingKey);

    /// <summary>The phases last recorded as synced for the element in the document, or null with no record.</summary>
    PhaseNames? SyncedPhasesFor(string? documentKey, string bindingKey);

    /// <summary>Records the phases now synced for the element in the document.</summary>
    void RecordSyncedPhases(string? documentKey, string bindingKey, PhaseNames live);
}
