using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Document-identity reads. Revit's <see cref="Document"/> is a managed
/// wrapper around a native handle; the same-document decision lives
/// here so every caller shares one policy, not one per call site.
/// </summary>
internal static class RevitDocumentKeys
{
    // Per-instance fallback keys for documents whose path, project
    // information and creation id yield no key.
    private static readonly DocumentInstanceIds InstanceIds = new();

    /// <summary>
    /// The document's key: the saved path, project-information id and
    /// creation id combined by <see cref="PaneAttachPolicy"/>, or a
    /// per-instance key when those yield none. Null for a null document.
    /// </summary>
    public static string KeyFor(Document document, ILogger log)
    {
        if (document == null) return null;
        return PaneAttachPolicy.DocumentKey(
                   document.PathName, StableDocumentId(document, log), CreationGuid(document, log))
               ?? InstanceIds.KeyFor(document, null);
    }

    /// <summary>
    /// Same-document test for two document handles: identical references
    /// are the same, an invalid handle on either side is not, and
    /// otherwise the API's <see cref="Document.Equals(object)"/> decides.
    /// When <see cref="Document.Equals(object)"/> throws, the answer falls
    /// back to comparing <see cref="KeyFor"/> forms, and the throw is
    /// warned once per document key.
    /// </summary>
    internal static bool IsSameDocument(Document left, Document right, ILogger log)
    {
        if (left == null || right == null) return false;
        // This runs before the validity check, so a handle always matches itself, even when it is
        // invalid.
        if (ReferenceEquals(left, right)) return true;
        // Equals is never called on an invalid wrapper; either side being invalid answers
        // different.
        if (!left.IsValidObject || !right.IsValidObject) return false;
        try
        {
            return left.Equals(right);
        }
        catch (Exception error)
        {
            return SameByKeyAfterEqualsThrew(left, right, log, error);
        }
    }

    /// <summary>
    /// The writer that owns a fence/notification group: the STORED
    /// document while <c>IsSameDocument</c> says incoming is the same
    /// one, else incoming — so a replacement instance (close one file,
    /// open a fresh copy at the same path) takes the group over
    /// instead of writing through its dead wrapper.
    /// </summary>
    internal static Document StoredWhenSameDocument(
        Document stored, Document incoming, ILogger log) =>
        IsSameDocument(stored, incoming, log) ? stored : incoming;

    /// <summary>
    /// The <see cref="IsSameDocument"/> fallback: equality by key
    /// decides SAME only when the left side produces a key and the
    /// right side's key matches it; a null left key answers DIFFERENT.
    /// A throw from the fallback itself is logged at Debug and answers
    /// DIFFERENT.
    /// </summary>
    private static bool SameByKeyAfterEqualsThrew(
        Document left, Document right, ILogger log, Exception equalsError)
    {
        try
        {
            var key = KeyFor(left, log);
            // A keyless left side answers different without reading the right side, so two keyless
            // documents never match.
            if (key == null) return false;
            // The warning is keyed by the left document only, so the same pair in reverse order
            // can warn a second time.
            WarnEqualsThrewOnce(key, log, equalsError);
            // Ordinal comparison; a null right key never equals the non-null left key.
            return string.Equals(key, KeyFor(right, log), StringComparison.Ordinal);
        }
        catch (Exception fallbackError)
        {
            log.Debug(fallbackError,
                "[apply] IsSameDocument key fallback also threw; treating as a different document");
            return false;
        }
    }

    private static void WarnEqualsThrewOnce(
        string documentKey, ILogger log, Exception equalsError)
    {
        // Keyed by the document key, never the saved path: an unsaved
        // document has no path but its key still carries the creation id.
        bool first;
        // The set is shared across threads; Add returns false for a key already seen, and later
        // throws for that key stay silent.
        lock (SameDocumentEqualsThrewWarnedGate)
        {
            first = SameDocumentEqualsThrewWarned.Add(documentKey);
        }
        // The warning is logged outside the lock.
        if (first)
            log.Warning(equalsError,
                "[apply] Document.Equals threw on two valid handles — falling back to the document key (a key match reads SAME, so the once-per-document work is not re-run)");
    }

    /// <summary>
    /// Document key used by project-constraint facts: the document's
    /// <see cref="KeyFor"/> form, but only when it has a saved path or a
    /// readable <see cref="Document.CreationGUID"/>. Returns null
    /// otherwise; callers treat null as an unknown document.
    /// </summary>
    public static string ConstraintKeyFor(Document document, ILogger log)
    {
        if (document == null) return null;
        // A project-information id alone is not enough; at least a saved path or a creation id
        // must be present.
        if (PaneAttachPolicy.SavedPath(document.PathName) == null
            && CreationGuid(document, log) == null)
            return null;
        return KeyFor(document, log);
    }

    private static readonly HashSet<string> SameDocumentEqualsThrewWarned =
        new(StringComparer.Ordinal);
    private static readonly object SameDocumentEqualsThrewWarnedGate = new();

    /// <summary>
    /// The document's save-invariant key, built by
    /// <see cref="PaneAttachPolicy.SaveInvariantDocumentKey"/> from the
    /// project-information id and the creation id. Null for a null
    /// document.
    /// </summary>
    public static string SaveInvariantKeyFor(Document document, ILogger log)
    {
        if (document == null) return null;
        // The path is not passed, so a save that changes only PathName leaves this key unchanged.
        return PaneAttachPolicy.SaveInvariantDocumentKey(
            StableDocumentId(document, log), CreationGuid(document, log));
    }

    /// <summary>
    /// The document's <see cref="Document.CreationGUID"/> as 32 hex digits,
    /// or null when it is empty or the read fails.
    /// </summary>
    internal static string CreationGuid(Document document, ILogger log)
    {
        try
        {
            var guid = document.CreationGUID;
            // An empty GUID counts as no creation id; "N" formats the GUID as digits only, with no
            // hyphens or braces.
            return guid == Guid.Empty ? null : guid.ToString("N");
        }
        catch (Exception e)
        {
            log.Warning(e, "Document.CreationGUID read failed; unsaved key degrades to UniqueId alone");
            return null;
        }
    }

    /// <summary>
    /// The project-information element's UniqueId, or null when there is
    /// no project information or the property read fails.
    /// </summary>
    internal static string StableDocumentId(Document document, ILogger log)
    {
        try
        {
            // A document with no project information yields null without raising an error.
            return document.ProjectInformation?.UniqueId;
        }
        catch (Exception e)
        {
            log.Warning(e, "ProjectInformation.UniqueId read failed; falling back to per-instance id");
            return null;
        }
    }
}
