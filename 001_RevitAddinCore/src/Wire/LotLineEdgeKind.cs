/*
 * Lot line edge kinds; Unknown is zero, the value of any unset field.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(LotLineEdgeKindJsonConverter))]
public enum LotLineEdgeKind {
    Unknown,
    Interior,
    PublicWay,
}
