using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A path that is a Line, an Arc, a Helix or a Polyline; read by the keys present, a Helix when none match.
/// </summary>
[JsonConverter(typeof(ILineOrArcOrHelixOrPolylineJsonConverter))]
public interface ILineOrArcOrHelixOrPolyline
{
}
