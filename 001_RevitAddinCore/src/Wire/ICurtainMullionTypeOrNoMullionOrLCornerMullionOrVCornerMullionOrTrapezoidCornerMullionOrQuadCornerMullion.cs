using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A curtain wall mullion slot told apart by its "kind" tag: mullion, none, l_corner, v_corner, trapezoid_corner or quad_corner.
/// </summary>
[JsonConverter(typeof(ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullionJsonConverter))]
public interface ICurtainMullionTypeOrNoMullionOrLCornerMullionOrVCornerMullionOrTrapezoidCornerMullionOrQuadCornerMullion
{
}
