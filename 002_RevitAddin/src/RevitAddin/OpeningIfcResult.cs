/*
 * Records pairing an exported opening's native, host and IFC identifiers with the projection's
 * exported ids, host-baked openings and misses.
 */
using RevitAddin.Core;

namespace RevitAddin;

internal sealed record OpeningIfcIdentity(
    long NativeId,
    long HostId,
    OpeningHostKind HostKind,
    string GlobalId,
    string SourceName,
    string Uid);

internal sealed record OpeningIfcProjection(
    IReadOnlyDictionary<string, long> ExportedIds,
    IReadOnlyList<OpeningIfcIdentity> BakedIntoHost,
    IReadOnlyList<ExportedProductMiss> Misses);
