/*
 * Framing usages on the wire through their converter; Girder is zero and Other, last, is six.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(StructuralFramingUsageJsonConverter))]
public enum StructuralFramingUsage {
    Girder,
    Joist,
    Purlin,
    HorizontalBracing,
    VerticalBracing,
    KickerBracing,
    Other,
}
