using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One flight of a nested stair (straight, spiral or winder); read by the keys present (no tag).
/// </summary>
[JsonConverter(typeof(IStairFlightJsonConverter))]
public interface IStairFlight
{
    /// <summary>Clear width of the flight.</summary>
    Length Width { get; }
}
