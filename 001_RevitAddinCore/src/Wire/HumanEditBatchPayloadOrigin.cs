/*
 * Human-edit batch origin, Person or ReopenDifference, serialized by its converter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(HumanEditBatchPayloadOriginJsonConverter))]
public enum HumanEditBatchPayloadOrigin
{
    Person,
    ReopenDifference,
}
