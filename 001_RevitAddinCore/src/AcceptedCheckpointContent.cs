using System;
using System.Collections.Generic;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace RevitAddin.Core;

/// <summary>
/// One durable local pre-apply checkpoint.
/// </summary>
internal sealed record AcceptedCheckpointContent(
    string DocumentKey,
    string SnapshotJson,
    NativeCheckpointEntry[] Inventory,
    Dictionary<string, Guid?> NativeVersions,
    AcceptedCheckpointOutcome Outcome,
    string WireSchemaHash,
    int NativeReadVersion,
    string CommandFingerprintVersion,
    string RecoveryContextJson,
    NativeCheckpointEntry[] PendingDeletions,
    bool FullReadOwed = false);
