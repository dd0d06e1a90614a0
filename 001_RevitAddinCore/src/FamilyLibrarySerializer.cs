using System;
using System.Security.Cryptography;
using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;
#nullable enable

/// <summary>Serializes family libraries to the normative JSON wire file and hex hash.</summary>
public static class FamilyLibrarySerializer
{
    /// <summary>
    /// Serializes with the default serializer options: DTO property names carry the
    /// snake_case wire names without a shared naming policy.
    /// </summary>
    public static string Serialize(FamilyLibrary library)
    {
        ArgumentNullException.ThrowIfNull(library);
        return JsonSerializer.Serialize(library);
    }

    /// <summary>Returns the uppercase hex SHA-256 of the exact JSON string written to file.</summary>
    public static string Hash(FamilyLibrary library)
    {
        // The digest covers the UTF-8 bytes of the Serialize output, so any change to the DTO
        // shape or serializer options changes the hash.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Serialize(library))));
    }
}
