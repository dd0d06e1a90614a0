/*
 * Fall-protection options, serialized through FallProtectionJsonConverter; SphereLimited is member
 * zero.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(FallProtectionJsonConverter))]
public enum FallProtection
{
    SphereLimited,
    FallPreventionDevice,
    OpeningControlDevice,
    AstmF2006Above75ft,
}
