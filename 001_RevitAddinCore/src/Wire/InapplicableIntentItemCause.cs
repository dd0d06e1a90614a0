/*
 * Causes for an intent item that could not apply, sent as JSON via its converter; Dependency is
 * zero.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(InapplicableIntentItemCauseJsonConverter))]
public enum InapplicableIntentItemCause {
    Dependency,
    RefusedByRevit,
    MissingFamily,
    HostSetup,
    KeptHumanValue,
    CapabilityGap,
    NotApplied,
}
