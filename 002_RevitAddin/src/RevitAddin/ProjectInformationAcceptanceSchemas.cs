/*
 * Gathers into one read-only set the accepted-checkpoint schema GUIDs plus the applied-baseline
 * and reverse-read baseline schema GUIDs.
 */
using RevitAddin.Core;

namespace RevitAddin;

static class ProjectInformationAcceptanceSchemas
{
    internal static readonly IReadOnlySet<Guid> All = new HashSet<Guid>(
        AcceptedCheckpointStorage.SchemaGuids)
    {
        AppliedBaselineStorage.SchemaGuid,
        FennoRaReverseReadBaselineStamp.SchemaGuid
    };
}
