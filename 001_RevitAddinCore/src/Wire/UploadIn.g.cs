using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

#pragma warning disable CS0108

/// <summary>
/// Register a target-specific artifact for upload. Declares the artifact's size and sha256
/// so the server can authorize the upload and return an upload grant.
/// </summary>
public sealed record UploadIn {
    [JsonPropertyName("crc32c")]
    public required string Crc32c { get; init; }

    [JsonPropertyName("purpose")]
    public string Purpose { get; init; } = "ifc_import";

    [JsonPropertyName("raw_size")]
    public required long RawSize { get; init; }

    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }

    [JsonPropertyName("size")]
    public required long Size { get; init; }
}
