using System.Security.Cryptography;
using System.Text;

namespace RevitAddin.Core;

/// <summary>
///     The document identity key for one linked document: lowercase hex SHA-256 of the
///     link type, project information and creation guid when the full identity is
///     available, else of "instance|" plus the instance's UniqueId.
/// </summary>
public static class LinkedDocumentKey
{
    public static string For(string? linkTypeUniqueId, string? projectInformationUniqueId,
        Guid creationGuid, string instanceUniqueId)
    {
        ArgumentException.ThrowIfNullOrEmpty(instanceUniqueId);
        // A missing piece of the full identity falls back to the instance key. An empty
        // project-information id still counts as present. The prefix keeps the two forms from
        // sharing material.
        var material = string.IsNullOrEmpty(linkTypeUniqueId)
                       || projectInformationUniqueId is null
                       || creationGuid == Guid.Empty
            ? "instance|" + instanceUniqueId
            : $"{linkTypeUniqueId}|{projectInformationUniqueId}|{creationGuid:N}";
        // The result is always 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }
}
