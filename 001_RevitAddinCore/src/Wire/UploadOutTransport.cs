/*
 * Upload transport, Inline or ObjectRef, via converter; Inline is the zero default.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(UploadOutTransportJsonConverter))]
public enum UploadOutTransport
{
    Inline,
    ObjectRef,
}
