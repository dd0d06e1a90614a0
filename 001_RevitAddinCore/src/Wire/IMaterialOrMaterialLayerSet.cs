using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// A single Material or a MaterialLayerSet; read by the keys present (no tag).
/// </summary>
[JsonConverter(typeof(IMaterialOrMaterialLayerSetJsonConverter))]
public interface IMaterialOrMaterialLayerSet
{
}
