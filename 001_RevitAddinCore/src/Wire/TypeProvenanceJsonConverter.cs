/*
 * Maps the TypeProvenance enum to and from fixed JSON string values for System.Text.Json. Read and
 * Write use the same nine string–member pairs, so any member that Write emits reads back as that
 * same member. Adding a member means adding an arm to both switches.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

internal sealed class TypeProvenanceJsonConverter: JsonConverter<TypeProvenance> {
    public override TypeProvenance Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        var s = WireJson.ReadString(ref reader, nameof(TypeProvenance));
        // Matching is exact and case-sensitive. Any other non-null string, such as "Stated:User",
        // throws the exception built by WireJson.NoMember, which is given the type name and the
        // offending text.
        return s switch {
            "stated:user" => TypeProvenance.StatedUser,
            "stated:brief" => TypeProvenance.StatedBrief,
            "stated:revit_edit" => TypeProvenance.StatedRevitEdit,
            "stated:drawing" => TypeProvenance.StatedDrawing,
            "stated:spec" => TypeProvenance.StatedSpec,
            "fennora_decides_type" => TypeProvenance.FennoRaDecidesType,
            "picked:generic" => TypeProvenance.PickedGeneric,
            "picked:minted" => TypeProvenance.PickedMinted,
            "picked:library" => TypeProvenance.PickedLibrary,
            { } => throw WireJson.NoMember(nameof(TypeProvenance), s),
        };
    }

    /// <summary>
    /// A value outside the nine named members, such as (TypeProvenance)99, throws
    /// ArgumentOutOfRangeException instead of being written.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, TypeProvenance value, JsonSerializerOptions options) => writer.WriteStringValue(value switch {
        TypeProvenance.StatedUser => "stated:user",
        TypeProvenance.StatedBrief => "stated:brief",
        TypeProvenance.StatedRevitEdit => "stated:revit_edit",
        TypeProvenance.StatedDrawing => "stated:drawing",
        TypeProvenance.StatedSpec => "stated:spec",
        TypeProvenance.FennoRaDecidesType => "fennora_decides_type",
        TypeProvenance.PickedGeneric => "picked:generic",
        TypeProvenance.PickedMinted => "picked:minted",
        TypeProvenance.PickedLibrary => "picked:library",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    });
}
