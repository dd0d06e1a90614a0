/*
 * Defines the JSON bodies of a token request and its reply. Each C# property is mapped to a
 * snake_case wire name through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;
namespace RevitAddin.Core.Wire;
/// <summary>
/// Every field is nullable and is left out of the written JSON when null, so a request carries only
/// the fields a caller sets.
/// </summary>
public sealed record TokenIn
{
    [JsonPropertyName("app_verifier")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AppVerifier { get; init; }
    [JsonPropertyName("auth_code")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AuthCode { get; init; }
    [JsonPropertyName("dev_secret")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DevSecret { get; init; }
    [JsonPropertyName("email")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Email { get; init; }
    [JsonPropertyName("method")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Method { get; init; }
}
/// <summary>
/// Each member is required, so an object initializer must set all three.
/// </summary>
public sealed record TokenIssued
{
    [JsonPropertyName("access_token")]
    public required string AccessToken { get; init; }
    [JsonPropertyName("expires_in")]
    public required long ExpiresIn { get; init; }
    [JsonPropertyName("token_type")]
    public required string TokenType { get; init; }
}
