using System.Text.Json;

namespace RevitAddin.Core;

public static class ImportedMeshContract
{
    public const string ApplicationId = "FennoRa_ImportedMesh";

    /// <summary>
    /// Accepts 4 to 79 ASCII letters or digits starting with a case-sensitive "Ifc", so "IfcWall"
    /// passes while "Ifc" and "IfcWall_1" fail.
    /// </summary>
    public static bool IsIfcClass(string? value) => value is { Length: > 3 and < 80 } &&
        value.StartsWith("Ifc", StringComparison.Ordinal) &&
        value.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Hashes the mesh's default JSON bytes, so meshes that serialize identically get the same
    /// 64-character uppercase hex string.
    /// </summary>
    public static string Fingerprint(ImportPlaceholderMesh mesh) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(mesh)));
}
