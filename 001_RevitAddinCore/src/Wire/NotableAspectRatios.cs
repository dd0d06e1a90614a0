using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// The notable aspect ratios of a <see cref="RoomSpace"/>. The add-in reads none of its members;
/// the object is kept as it came so it is written back unchanged.
/// </summary>
public sealed record NotableAspectRatios : WireEntityData
{
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? ExtensionData { get; init; }
}
