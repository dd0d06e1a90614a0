using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A curve that is a Line, an Arc or an Ellipse; read by the keys present (no tag).
/// </summary>
[JsonConverter(typeof(ILineOrArcOrEllipseJsonConverter))]
public interface ILineOrArcOrEllipse
{
}
