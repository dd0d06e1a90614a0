/*
 * Same three names as the beam variant, but a separate type with its own converter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(MemberInstanceSourceStructuralBodyJsonConverter))]
public enum MemberInstanceSourceStructuralBody {
    Unmeasured,
    Mesh,
    Section,
}
