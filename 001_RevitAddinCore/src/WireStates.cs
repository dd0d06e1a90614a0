using System.Text.Json.Serialization;

namespace RevitAddin.Core;

/// <summary>The run state of the add-in.</summary>
public enum AddinRunState
{
    /// <summary>
    /// Members take 0, 1, 2 in declared order, so inserting or reordering one changes the integer
    /// each later member stands for.
    /// </summary>
    Running,
    Paused,
    Stopped,
}

/// <summary>Checkpoint re-read policy in force for a read slice.</summary>
public enum CheckpointReadMode
{
    EveryEntry,
    Targeted,
}

/// <summary>Read-slice states.</summary>
public enum CheckpointReadSliceStatus
{
    Pending,
    Complete,
    Invalidated,
}

/// <summary>The recovery decision for a checkpoint.</summary>
public enum CheckpointRecoveryState
{
    Unchanged,
    Reconcile,
    Hold,
    Retired,
    Empty,
    /// <summary>No checkpoint could be read or compared; the reason says why.</summary>
    Refused,
}
