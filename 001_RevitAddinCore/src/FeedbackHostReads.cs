using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// The reads that are host knowledge, not client knowledge, handed to the payload as data.
/// The client-side reads (process memory, the operation record) do not travel with them;
/// the client composes them itself.
/// </summary>
public sealed record FeedbackHostReads(
    string HostVersion,
    string AddinVersion,
    FeedbackHostDocument? Document,
    ReadOnlyMemory<byte> Screenshot);
