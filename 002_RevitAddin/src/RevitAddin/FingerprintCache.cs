using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAddin;

/// <summary>Fingerprints of element sets, so a set's membership is compared as one value.</summary>
internal static class FingerprintCache
{
    /// <summary>
    /// The SHA-256 over the set's ids with their unique ids, in id order: an element added,
    /// removed, or replaced under a reused id changes it; the order the ids were given in does not.
    /// </summary>
    internal static string For(Document document, IEnumerable<ElementId> ids)
    {
        var text = new StringBuilder();
        foreach (var id in ids.Select(id => id.Value).Distinct().Order())
            text.Append(id).Append(':').Append(document.GetElement(new ElementId(id))?.UniqueId ?? "-").Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
