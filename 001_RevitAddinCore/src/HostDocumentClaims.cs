namespace RevitAddin.Core;

/// <summary>
/// What is currently known about the design-ownership claim under each host
/// document, keyed by the host's own document key.
/// </summary>
public sealed class HostDocumentClaims
{
    private readonly Dictionary<string, Entry> _byDocumentKey = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>
    /// Settles one document's claim from the server's answer and returns the
    /// verdict that stood before it. The <c>Awaited</c> state is made with
    /// <see cref="Await"/>, where no answer belongs.
    ///
    /// A held answer leaves nothing standing. A refusal stands, together with
    /// the project it refused. Any other answer keeps a standing refusal of
    /// the same project, and otherwise is recorded with the project of any
    /// earlier refusal carried forward.
    /// </summary>
    public HostDocumentClaimVerdict Settle(string documentKey, string projectId, HostDocumentClaimVerdict verdict)
    {
        // Awaited is refused here because no server answer carries it. It is only made by Await,
        // which never overwrites a standing verdict.
        if (verdict == HostDocumentClaimVerdict.Awaited)
            throw new ArgumentOutOfRangeException(nameof(verdict), verdict, "An answer cannot be 'awaited'; use Await.");
        // With an empty key nothing is recorded, and the answer is Held, the same as VerdictFor
        // gives for an unknown key.
        if (string.IsNullOrEmpty(documentKey))
            return HostDocumentClaimVerdict.Held;

        lock (_gate)
        {
            _byDocumentKey.TryGetValue(documentKey, out var standing);
            // Example: a refusal of project "A" stands. A later non-held answer for "A" keeps that
            // refusal. The same answer for "B" replaces the verdict but still carries "A" as the
            // refused project.
            Entry? next = verdict switch
            {
                // A held claim leaves nothing standing.
                HostDocumentClaimVerdict.Held => null,

                // A refusal stands, with the project it refused.
                HostDocumentClaimVerdict.Refused => new Entry(verdict, projectId),

                // A standing refusal of the same project stays; otherwise the
                // answer is recorded and keeps the refused project, if any.
                _ => standing is { Verdict: HostDocumentClaimVerdict.Refused } held &&
                     string.Equals(held.RefusedProjectId, projectId, StringComparison.Ordinal)
                    ? held
                    : new Entry(verdict, standing?.RefusedProjectId),
            };

            if (next is null)
                _byDocumentKey.Remove(documentKey);
            else
                _byDocumentKey[documentKey] = next;
            // The verdict that stood before this answer is returned, or Held when nothing stood,
            // so the caller can see what changed.
            return standing?.Verdict ?? HostDocumentClaimVerdict.Held;
        }
    }

    /// <summary>
    /// Settles a verdict after first running the host's binding write when the
    /// claim is held, so the document is rebound before the held verdict is
    /// published.
    /// </summary>
    public HostDocumentClaimVerdict Settle(string documentKey, string projectId, HostDocumentClaimVerdict verdict, Action? writeBinding)
    {
        // The binding is written before the entry is removed, so no reader sees Held before the
        // document is rebound. If the write throws, nothing is settled and the earlier verdict
        // stays.
        if (verdict == HostDocumentClaimVerdict.Held)
            writeBinding?.Invoke();
        return Settle(documentKey, projectId, verdict);
    }

    /// <summary>
    /// Records that this document's claim is still to be answered. A verdict
    /// already standing under this key is kept.
    /// </summary>
    public void Await(string documentKey)
    {
        if (string.IsNullOrEmpty(documentKey))
            return;
        lock (_gate)
            _byDocumentKey.TryAdd(documentKey, new Entry(HostDocumentClaimVerdict.Awaited, RefusedProjectId: null));
    }

    /// <summary>
    /// The verdict currently standing for one document, without making one:
    /// <see cref="HostDocumentClaimVerdict.Held"/> when nothing stands for it.
    /// </summary>
    public HostDocumentClaimVerdict VerdictFor(string documentKey)
    {
        if (string.IsNullOrEmpty(documentKey))
            return HostDocumentClaimVerdict.Held;
        lock (_gate)
            return _byDocumentKey.TryGetValue(documentKey, out var standing) ? standing.Verdict : HostDocumentClaimVerdict.Held;
    }

    /// <summary>
    /// The project a standing refusal names, when there is one.
    /// </summary>
    public string? RefusedProjectFor(string documentKey)
    {
        if (string.IsNullOrEmpty(documentKey))
            return null;
        lock (_gate)
            return _byDocumentKey.TryGetValue(documentKey, out var standing) ? standing.RefusedProjectId : null;
    }

    /// <summary>
    /// Keeps the verdict under the name a document is now saved as. When
    /// nothing stands under the old key, anything under the new key is
    /// dropped. A no-op for an empty or unchanged key.
    /// </summary>
    public void Rename(string oldKey, string newKey)
    {
        if (string.IsNullOrEmpty(oldKey) || string.IsNullOrEmpty(newKey) || string.Equals(oldKey, newKey, StringComparison.Ordinal))
            return;
        lock (_gate)
        {
            // Any entry under the old key replaces whatever stood under the new key. Without one,
            // the new key's entry is dropped so it cannot pass on a verdict that belonged to
            // another document.
            if (_byDocumentKey.Remove(oldKey, out var standing))
                _byDocumentKey[newKey] = standing;
            else
                _byDocumentKey.Remove(newKey);
        }
    }

    /// <param name="Verdict">Which answer stands for the document.</param>
    /// <param name="RefusedProjectId">
    /// The project a refusal refused; <c>null</c> when no refusal named one.
    /// </param>
    private sealed record Entry(
        HostDocumentClaimVerdict Verdict,
        string? RefusedProjectId);
}
