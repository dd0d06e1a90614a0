using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One flight of a stair (straight, spiral or winder); read by the keys present (no tag).
/// </summary>
[JsonConverter(typeof(IStairFlightWireJsonConverter))]
public interface IStairFlightWire
{
}
