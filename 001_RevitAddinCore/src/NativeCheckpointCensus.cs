namespace RevitAddin.Core;

/// <summary>
/// One read of the project's Lanlafen-managed elements: native versions by key, where a null Guid
/// carries no version. SupportedEntries are supported proposed baselines, not signed approvals;
/// accepted-baseline comparison is a separate checkpoint decision.
/// </summary>
public sealed record NativeCheckpointCensus(
    bool Complete,
    IReadOnlyDictionary<string, Guid?> NativeVersions,
    IReadOnlyList<NativeCheckpointEntry> SupportedEntries,
    IReadOnlyList<string>? KnownUnrelatedUniqueIds = null,
    bool SavedStateComparison = false,
    IReadOnlyList<string>? SupportedAdditionUniqueIds = null)
{
    /// <summary>
    /// The checkpoint a refusal is recorded at. Null for a probe.
    /// </summary>
    public string? RecoveryContextJson { get; init; }

    /// <summary>
    /// The native ids the census read fully before the logical state was taken. Null outside the
    /// binding read.
    /// </summary>
    public IReadOnlyList<string>? StateComparedUniqueIds { get; init; }

    /// <summary>
    /// Whether the person accepted the checkpointed elements against Revit.
    /// </summary>
    public bool PersonAccepted { get; init; }
}
