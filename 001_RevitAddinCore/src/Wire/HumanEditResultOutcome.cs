/*
 * Four outcomes for a human edit on the wire; Absorbed is member zero.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(HumanEditResultOutcomeJsonConverter))]
public enum HumanEditResultOutcome
{
    Absorbed,
    Noop,
    Skipped,
    Declined,
}
