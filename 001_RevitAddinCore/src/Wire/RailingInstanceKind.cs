/*
 * Railing kind, Handrail or Guardrail; Handrail is zero and the default.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(RailingInstanceKindJsonConverter))]
public enum RailingInstanceKind {
    Handrail,
    Guardrail,
}
