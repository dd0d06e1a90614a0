/*
 * The request body pairs a document identifier with its units profile.
 */
namespace RevitAddin.Core.Wire;

using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

/// Serialised into /project/context POST request.
public sealed record ProjectContext {
    [JsonPropertyName("document_id")]
    public required string DocumentId { get; init; }
    [JsonPropertyName("project_units")]
    public required ProjectUnitsProfile ProjectUnits { get; init; }
}
