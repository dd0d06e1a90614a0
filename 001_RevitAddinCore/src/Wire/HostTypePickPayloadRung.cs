/*
 * Host type pick rung, Generic, Minted or Library, serialized via its converter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(HostTypePickPayloadRungJsonConverter))]
public enum HostTypePickPayloadRung
{
    Generic,
    Minted,
    Library,
}
