using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// The attribute applies this converter wherever the enum is serialised, so JSON carries the fixed
/// lowercase codes rather than member names or numbers.
/// </summary>
[JsonConverter(typeof(MaterialLayerFunctionJsonConverter))]
public enum MaterialLayerFunction
{
    /// <summary>
    /// The layer is structurally significant.
    /// </summary>
    Structure,

    /// <summary>
    /// The layer is ready to receive additional layers.
    /// </summary>
    Substrate,

    /// <summary>
    /// The layer insulates the other layers in the compound structure.
    /// </summary>
    Insulation,

    /// <summary>
    /// The layer acts as a vapor or air barrier.
    /// </summary>
    Membrane,

    /// <summary>
    /// The layer is a base that receives a finish.
    /// </summary>
    StructuralDeck,

    /// <summary>
    /// The layer receives another finish.
    /// </summary>
    Finish1,

    /// <summary>
    /// The layer finishes the surface, but does not itself receive anything further.
    /// </summary>
    Finish2,
}

internal sealed class MaterialLayerFunctionJsonConverter : JsonConverter<MaterialLayerFunction>
{
    public override MaterialLayerFunction Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        MaterialLayerFunction ret;
        // If ReadString yields null, the null case below handles it rather than the unknown-code
        // error.
        var text = WireJson.ReadString(ref reader, nameof(MaterialLayerFunction));
            switch (text) {
                case "structure":
                  ret = MaterialLayerFunction.Structure;
                  break;
                case "substrate":
                  ret = MaterialLayerFunction.Substrate;
                  break;
                case "insulation":
                  ret = MaterialLayerFunction.Insulation;
                  break;
                case "membrane":
                  ret = MaterialLayerFunction.Membrane;
                  break;
                case "structural_deck":
                  ret = MaterialLayerFunction.StructuralDeck;
                  break;
                case "finish_1":
                  ret = MaterialLayerFunction.Finish1;
                  break;
                case "finish_2":
                  ret = MaterialLayerFunction.Finish2;
                  break;
                // A null code fails with a separate exception type, so callers can tell it apart
                // from an unrecognised code.
                case null:
                  throw new SwitchExpressionException(text);
                // Matching is exact and case-sensitive, so "Structure" or "finish1" is rejected
                // instead of mapping to a default member.
                default:
                  throw WireJson.NoMember(nameof(MaterialLayerFunction), text);
            }
        return ret;
    }

    public override void Write(Utf8JsonWriter writer, MaterialLayerFunction value, JsonSerializerOptions options)
    {
        // These codes must stay identical to the ones Read accepts or values will not round-trip.
        // An undefined numeric value cast to the enum throws instead of being written.
        writer.WriteStringValue(value switch {
            MaterialLayerFunction.Structure => "structure",
            MaterialLayerFunction.Substrate => "substrate",
            MaterialLayerFunction.Insulation => "insulation",
            MaterialLayerFunction.Membrane => "membrane",
            MaterialLayerFunction.StructuralDeck => "structural_deck",
            MaterialLayerFunction.Finish1 => "finish_1",
            MaterialLayerFunction.Finish2 => "finish_2",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null)
        });
    }
}
