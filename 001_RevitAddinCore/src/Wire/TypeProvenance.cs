/*
 * Type provenance values serialized via their converter; the Stated members occupy 0 to 4 and the
 * Picked members 6 to 8.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(TypeProvenanceJsonConverter))]
public enum TypeProvenance {
    StatedUser,
    StatedBrief,
    StatedRevitEdit,
    StatedDrawing,
    StatedSpec,
    FennoRaDecidesType,
    PickedGeneric,
    PickedMinted,
    PickedLibrary,
}
