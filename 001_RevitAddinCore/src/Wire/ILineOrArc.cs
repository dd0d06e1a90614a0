using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A curve that is a straight Line or an Arc; read by the keys present (no tag).
/// </summary>
[JsonConverter(typeof(ILineOrArcJsonConverter))]
public interface ILineOrArc
{
}
