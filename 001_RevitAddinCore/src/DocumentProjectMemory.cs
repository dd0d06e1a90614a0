using System;
using System.Collections.Generic;

namespace RevitAddin.Core;

/// <summary>
/// Remembers, for this add-in session, which Lanlafen AI project each document was stamped
/// with, so a document whose stamp is gone still resolves to its own project.
/// </summary>
/// <remarks>
/// The caller carries the key because the hosts name documents differently.
/// </remarks>
public sealed class DocumentProjectMemory
{
    private readonly Dictionary<string, string> _byDocumentKey =
        new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public void Remember(string? documentKey, string? projectId)
    {
        // A blank key, or a stamp that normalizes to null, is ignored. A missing stamp never
        // erases what is already remembered.
        string? normalized = PaneAttachPolicy.NormalizeStamp(projectId);
        if (string.IsNullOrEmpty(documentKey) || normalized is null) return;

        lock (_gate)
        {
            _byDocumentKey[documentKey] = normalized;
        }
    }

    /// <summary>
    /// The project a stamp names, falling back to the one this add-in session remembers
    /// for the document when the stamp is gone or unreadable.
    /// </summary>
    public string? Resolve(string? documentKey, string? stampedProjectId)
    {
        string? stamped = PaneAttachPolicy.NormalizeStamp(stampedProjectId);
        // A readable stamp always wins over memory. Memory is consulted only when the stamp
        // normalizes to null.
        if (stamped is not null || string.IsNullOrEmpty(documentKey)) return stamped;

        lock (_gate)
        {
            return _byDocumentKey.TryGetValue(documentKey, out string? remembered)
                ? remembered
                : null;
        }
    }

    /// <summary>
    /// Moves a document's memory to its new key when Save As changes only the path, so the
    /// copy keeps the project the data still names rather than turning a routine rename
    /// into a reconnect.
    /// </summary>
    public bool Rename(string? oldKey, string? newKey)
    {
        // Empty or identical keys move nothing and report false.
        if (string.IsNullOrEmpty(oldKey) || string.IsNullOrEmpty(newKey)
            || string.Equals(oldKey, newKey, StringComparison.Ordinal))
            return false;

        lock (_gate)
        {
            // If nothing is stored under the old key, any entry under the new key is left alone.
            // Otherwise that entry is overwritten.
            if (!_byDocumentKey.Remove(oldKey, out string? projectId)) return false;
            _byDocumentKey[newKey] = projectId;
            return true;
        }
    }

    /// <summary>
    /// Removes the document's memory on close.
    /// </summary>
    public void Forget(string? documentKey)
    {
        if (string.IsNullOrEmpty(documentKey)) return;

        lock (_gate)
        {
            _byDocumentKey.Remove(documentKey);
        }
    }
}
