/*
 * Keeps the latest upload refusal per linked document id under one lock. Record overwrites the
 * entry, Accepted and Clear remove entries, and Snapshot returns a copy that callers can read
 * without the lock.
 */
namespace RevitAddin.Core;

/// <summary>Why the upload of one version of a linked document was refused.</summary>
public sealed record LinkUploadRefusal(string VersionStamp, string Reason);

/// <summary>The last upload refusal per linked document.</summary>
public sealed class LinkUploadRefusals
{
    public void Record(string documentId, string versionStamp, string reason)
    {
        ArgumentException.ThrowIfNullOrEmpty(documentId);
        // An empty version stamp is accepted; only null is refused.
        ArgumentNullException.ThrowIfNull(versionStamp);
        ArgumentException.ThrowIfNullOrEmpty(reason);
        lock (_gate)
            _byDocument[documentId] = new LinkUploadRefusal(versionStamp, reason);
    }

    /// <summary>
    /// Removing an id that has no refusal leaves the map unchanged.
    /// </summary>
    public void Accepted(string documentId)
    {
        lock (_gate)
            _byDocument.Remove(documentId);
    }

    public void Clear()
    {
        lock (_gate)
            _byDocument.Clear();
    }

    public IReadOnlyDictionary<string, LinkUploadRefusal> Snapshot()
    {
        lock (_gate)
            return new Dictionary<string, LinkUploadRefusal>(_byDocument);
    }

    private readonly object _gate = new();
    /// <summary>
    /// Keys use the default ordinal, case-sensitive string comparison.
    /// </summary>
    private readonly Dictionary<string, LinkUploadRefusal> _byDocument = new();
}
