/*
 * Answers host queries that no named kind claims with an empty result record. It accepts
 * non-object payloads, payloads without a string host_kind, and any host_kind other than the five
 * listed.
 */
using System.Text.Json;
using FluentValidation;

namespace RevitAddin.Core;

public sealed class EmptyHostQueryFallback : IHostQueryHandler
{
    public string Kind => "host_query";
    /// <summary>
    /// Only a string host_kind equal to one of the five names makes this return false.
    /// </summary>
    public bool CanHandle(JsonElement payload) =>
        payload.ValueKind != JsonValueKind.Object
        || !payload.TryGetProperty("host_kind", out var k)
        || k.ValueKind != JsonValueKind.String
        || k.GetString() is not ("family_library" or "family_body_bounds" or "drawing_inventory"
                                 or "provision_drawing" or "export_drawing_pdf");
    // Fallback for every host query outside the listed kinds: returns an empty result.
    public object Handle(JsonElement payload) => new EmptyHostResult();
    sealed record EmptyHostResult;
}
