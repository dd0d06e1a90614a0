/*
 * Holds the payload records carried inside the host_type_pick and host_unsent_human_edits events.
 * Each property is init-only over a readonly backing field, so a payload cannot change after
 * construction. Each is also marked required, so both object initializers and System.Text.Json
 * deserialization must supply it.
 */
using FluentValidation;
using FluentValidation.Results;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable

namespace RevitAddin.Core.Wire
{
    /// <summary>
    /// Payload for <c>host_type_pick</c> — the resolved host family type and how it resolved.
    /// </summary>
    public sealed record HostTypePickPayload
    {
        private readonly HostTypePickCandidate _candidate;
        private readonly string _familyTypeElement;
        private readonly HostTypePickPayloadRung _rung;

        /// <summary>
        /// The JSON keys come from JsonPropertyName and so stay fixed whatever naming policy the
        /// serializer options carry.
        /// </summary>
        [JsonPropertyName("candidate")]
        public required HostTypePickCandidate Candidate
        {
            get => this._candidate;
            init => this._candidate = value;
        }

        [JsonPropertyName("family_type_element")]
        public required string FamilyTypeElement
        {
            get => this._familyTypeElement;
            init => this._familyTypeElement = value;
        }

        [JsonPropertyName("rung")]
        public required HostTypePickPayloadRung Rung
        {
            get => this._rung;
            init => this._rung = value;
        }
    }

    /// <summary>
    /// Payload for wire event <c>host_unsent_human_edits</c> — whether unsent human edits exist.
    /// </summary>
    public sealed record HostUnsentHumanEditsPayload
    {
        private readonly bool _unsent;

        /// <summary>
        /// Because the flag is required, a payload JSON object without "unsent" fails
        /// deserialization instead of silently reading as false.
        /// </summary>
        [JsonPropertyName("unsent")]
        public required bool Unsent
        {
            get => this._unsent;
            init => this._unsent = value;
        }
    }
}
