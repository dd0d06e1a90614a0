using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A mullion profile told apart by its "kind" tag: rectangular, circular or polygon.
/// </summary>
[JsonConverter(typeof(IRectangularProfileOrCircularProfileOrPolygonProfileJsonConverter))]
public interface IRectangularProfileOrCircularProfileOrPolygonProfile
{
}
