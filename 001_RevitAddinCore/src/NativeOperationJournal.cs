using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>
/// The committed results of a native accepted checkpoint, persisted by the
/// journal for reconciliation.
/// </summary>
public sealed record AcceptedCheckpointOutcome(
    string NativeOperationId,
    string OperationId,
    string IntentDigest,
    string AcceptedBaseHash)
{
    /// <summary>
    /// The total pending change count recorded with this outcome.
    /// </summary>
    public int PendingChangeCount { get; init; }
}

/// <summary>
/// One recorded outcome per native source name, persisted inside the op
/// journal entry.
/// </summary>
public sealed record NativeCheckpointEntry(
    string NativeUniqueId,
    string SourceName,
    string DesignUid,
    string ServerKey,
    bool Owned,
    bool Supported,
    string AppliedFingerprint,
    string ReadEvidenceJson)
{
    /// <summary>
    /// Kept out of the journal JSON because it is derived on every read from SourceName and
    /// ServerKey. A ServerKey equal to SourceName is passed as null, so a row with both set to
    /// "Wall-1" yields From("Wall-1", null), while ServerKey "K7" yields From("Wall-1", "K7").
    /// </summary>
    [JsonIgnore]
    public ElementBindingIdentity BindingIdentity => ElementBindingIdentity.From(
        SourceName,
        ServerKey == SourceName ? null : ServerKey);

    /// <summary>The named deletion authority: the row is owned, destructively
    /// admitted, not adopted or refused, its element is supported for deletion,
    /// the baseline fingerprint matches, and the live UniqueId matches.</summary>
    public bool AuthorizesDeletion(AppliedBaselineRecord baseline, string liveNativeUniqueId)
        => Owned
           && Supported
           && DestructiveEvidenceJson != null
           && !baseline.Adopted
           && baseline.ElementId > 0
           && baseline.Refused is null
           && baseline.Fingerprint == AppliedFingerprint
           && NativeUniqueId == liveNativeUniqueId;

    /// <summary>The executable restoration write plan, or absent when there is
    /// none.</summary>
    public string? RecoveryEvidenceJson { get; init; }

    /// <summary>
    /// A null value here denies deletion in AuthorizesDeletion even when every other condition
    /// holds. It is also one of the four evidence fields compared in
    /// EvidenceDiffersFromUnrewritten.
    /// </summary>
    public string? DestructiveEvidenceJson { get; init; }

    /// <summary>The configured masked destructive-evidence projection, or absent
    /// for a clean row.</summary>
    public string? MaskedDestructiveEvidenceJson { get; init; }

    /// <summary>Did Reconcile's read-time destructive-fact rewrite actually CHANGE
    /// this checkpoint's admission evidence (versus the pre-rewrite/unrewritten
    /// admission)? true when the rewritten evidence or its destructive facts differ
    /// from the prior unrewritten evidence; null when there is no comparable prior
    /// (none at all, or one with a different fingerprint or UniqueId).</summary>
    public bool? EvidenceDiffersFromUnrewritten(NativeCheckpointEntry? prior)
        => prior is null || prior.AppliedFingerprint != AppliedFingerprint || prior.NativeUniqueId != NativeUniqueId
            ? null
            : prior.ReadEvidenceJson != ReadEvidenceJson
                || prior.RecoveryEvidenceJson != RecoveryEvidenceJson
                || prior.DestructiveEvidenceJson != DestructiveEvidenceJson
                || prior.MaskedDestructiveEvidenceJson != MaskedDestructiveEvidenceJson;
}
