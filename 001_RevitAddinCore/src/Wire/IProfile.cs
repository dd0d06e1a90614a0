using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A cross-section profile told apart by its "kind" tag: rectangular, circular, polygon or i_shape.
/// </summary>
[JsonConverter(typeof(IProfileJsonConverter))]
public interface IProfile
{
}
