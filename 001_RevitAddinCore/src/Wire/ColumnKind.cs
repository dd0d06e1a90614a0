/*
 * Column kind on the wire, read and written by ColumnKindJsonConverter; Structural is zero.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(ColumnKindJsonConverter))]
public enum ColumnKind
{
    Structural,
    Architectural,
}
