using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>Checkpoint state read back for native recovery.</summary>
public sealed record NativeCheckpointRecoveryRead(
    AcceptedCheckpoint Checkpoint,
    AcceptedCheckpointRecovery Plan,
    IReadOnlyDictionary<string, long> NativeElementIds)
    {
        /// <summary>A deletion-only plan has no additions to place.</summary>
        public IReadOnlyList<SavedCheckpointAddition> Additions { get; init; } =
            Array.Empty<SavedCheckpointAddition>();
    }
