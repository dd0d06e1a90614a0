/*
 * Defines three event envelopes, each implementing IEvent and wrapping one typed payload record.
 * Each parameterless constructor seeds the Type discriminator, which is then written as the "type"
 * key. Optional envelope strings are dropped from output when null. Any JSON keys with no matching
 * property are gathered into ExtensionData and written back out as top-level keys.
 * HumanEditBatchEvent follows the same shape but requires actor, reason and a numeric version.
 */
using FluentValidation;
using FluentValidation.Results;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable

namespace RevitAddin.Core.Wire
{
    /// <summary>
    /// Wire event <c>host_type_pick</c> — host family type resolved.
    /// </summary>
    public sealed record HostTypePickEvent : IEvent
    {
        private readonly string? _actor;
        private readonly string? _baseHash;
        private readonly HostTypePickPayload _payload;
        private readonly string? _reason;
        private readonly string? _sourceProjectId;
        private readonly string _type;
        /// <summary>
        /// The constructor does not initialize extension data, so it stays null unless an
        /// initializer sets it or the deserializer meets unknown keys. On write its entries appear
        /// beside the named properties, so an incoming "trace_id" survives a read-then-write round
        /// trip.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<string, JsonElement> _extensionData;

        public HostTypePickEvent()
        {
            // The constructor runs before object initializers and before the deserializer assigns
            // properties, so this value is only a default. JSON carrying a different "type"
            // string, or an initializer setting Type, replaces it, and nothing here checks that it
            // still reads "host_type_pick".
            this._type = "host_type_pick";
        }

        /// <summary>
        /// With WhenWritingNull the key is left out entirely rather than written as null; on read a
        /// missing key leaves the property null, since it is not required.
        /// </summary>
        [JsonPropertyName("actor")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Actor
        {
            get => this._actor;
            init => this._actor = value;
        }

        [JsonPropertyName("base_hash")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BaseHash
        {
            get => this._baseHash;
            init => this._baseHash = value;
        }

        /// <summary>
        /// Payload is required, so an event object lacking "payload" fails deserialization; the
        /// nested payload is in turn checked for its own required keys.
        /// </summary>
        [JsonPropertyName("payload")]
        public required HostTypePickPayload Payload
        {
            get => this._payload;
            init => this._payload = value;
        }

        [JsonPropertyName("reason")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Reason
        {
            get => this._reason;
            init => this._reason = value;
        }

        [JsonPropertyName("source_project_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SourceProjectId
        {
            get => this._sourceProjectId;
            init => this._sourceProjectId = value;
        }

        /// <summary>
        /// Type has no ignore condition and no required marker, so it is always written, and when
        /// incoming JSON omits it the constructor default remains.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type
        {
            get => this._type;
            init => this._type = value;
        }

        [JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, JsonElement> ExtensionData
        {
            get => this._extensionData;
            init => this._extensionData = value;
        }
    }

    /// <summary>
    /// Wire event <c>host_unsent_human_edits</c> — whether unsent human edits exist.
    /// </summary>
    public sealed record HostUnsentHumanEditsEvent : IEvent
    {
        private readonly string? _actor;
        private readonly string? _baseHash;
        private readonly HostUnsentHumanEditsPayload _payload;
        private readonly string? _reason;
        private readonly string? _sourceProjectId;
        private readonly string _type;
        private readonly System.Collections.Generic.IDictionary<string, JsonElement> _extensionData;

        public HostUnsentHumanEditsEvent()
        {
            // Same default-then-overwrite behaviour as HostTypePickEvent, with this event's own
            // discriminator string.
            this._type = "host_unsent_human_edits";
        }

        [JsonPropertyName("actor")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Actor
        {
            get => this._actor;
            init => this._actor = value;
        }

        [JsonPropertyName("base_hash")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BaseHash
        {
            get => this._baseHash;
            init => this._baseHash = value;
        }

        [JsonPropertyName("payload")]
        public required HostUnsentHumanEditsPayload Payload
        {
            get => this._payload;
            init => this._payload = value;
        }

        [JsonPropertyName("reason")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Reason
        {
            get => this._reason;
            init => this._reason = value;
        }

        [JsonPropertyName("source_project_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SourceProjectId
        {
            get => this._sourceProjectId;
            init => this._sourceProjectId = value;
        }

        [JsonPropertyName("type")]
        public string Type
        {
            get => this._type;
            init => this._type = value;
        }

        [JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, JsonElement> ExtensionData
        {
            get => this._extensionData;
            init => this._extensionData = value;
        }
    }

    /// <summary>
    /// Wire event envelope <c>HumanEditBatch</c> — a batch of human edits.
    /// </summary>
    public sealed record HumanEditBatchEvent : IEvent
    {
        /// <summary>
        /// Unlike the two host events, actor and reason are non-nullable and required here, so a
        /// batch missing either key cannot be deserialized, and both keys are always written.
        /// </summary>
        private readonly string _actor;
        private readonly string? _baseHash;
        private readonly HumanEditBatchPayload _payload;
        private readonly string _reason;
        private readonly string? _sourceProjectId;
        private readonly string _type;
        private readonly long _version;
        private readonly System.Collections.Generic.IDictionary<string, JsonElement> _extensionData;

        public HumanEditBatchEvent()
        {
            // This discriminator is PascalCase, unlike the snake_case type strings the other two
            // events seed.
            this._type = "HumanEditBatch";
        }

        [JsonPropertyName("actor")]
        public required string Actor
        {
            get => this._actor;
            init => this._actor = value;
        }

        [JsonPropertyName("base_hash")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BaseHash
        {
            get => this._baseHash;
            init => this._baseHash = value;
        }

        [JsonPropertyName("payload")]
        public required HumanEditBatchPayload Payload
        {
            get => this._payload;
            init => this._payload = value;
        }

        [JsonPropertyName("reason")]
        public required string Reason
        {
            get => this._reason;
            init => this._reason = value;
        }

        [JsonPropertyName("source_project_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? SourceProjectId
        {
            get => this._sourceProjectId;
            init => this._sourceProjectId = value;
        }

        [JsonPropertyName("type")]
        public string Type
        {
            get => this._type;
            init => this._type = value;
        }

        /// <summary>
        /// Version is a required 64-bit integer, so the JSON must include a numeric "version"; a
        /// number outside the long range fails to read.
        /// </summary>
        [JsonPropertyName("version")]
        public required long Version
        {
            get => this._version;
            init => this._version = value;
        }

        [JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, JsonElement> ExtensionData
        {
            get => this._extensionData;
            init => this._extensionData = value;
        }
    }
}
