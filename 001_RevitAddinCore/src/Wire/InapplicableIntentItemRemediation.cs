/*
 * Two remediation hints for an inapplicable intent item, serialized by their converter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(InapplicableIntentItemRemediationJsonConverter))]
public enum InapplicableIntentItemRemediation {
    PickLibraryFamily,
    HostRefusedWrite,
}
