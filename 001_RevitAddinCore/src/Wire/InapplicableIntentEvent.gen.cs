/*
 * Describes an inapplicable intent event as an IEvent record for JSON. The four optional strings
 * are left out of written JSON when null, and Payload is required. Type starts as
 * "inapplicable_intent" from the parameterless constructor, and unknown JSON keys are kept in
 * ExtensionData so they can be written back. Equality, hashing, printing and copying all go
 * through the private fields.
 */
namespace RevitAddin.Core.Wire;

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// An intent the addin rejected or could not apply.
/// </summary>
public sealed record InapplicableIntentEvent : IEvent
{
    /// <inheritdoc/>
    [JsonPropertyName("actor")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Actor
    {
        // When Actor is null the key is left out on write, and on read a missing key leaves it
        // null. BaseHash, Reason and SourceProjectId behave the same way.
        get => _actor;
        init => _actor = value;
    }

    /// <inheritdoc/>
    [JsonPropertyName("base_hash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseHash
    {
        get => _baseHash;
        init => _baseHash = value;
    }

    /// <inheritdoc/>
    [JsonPropertyName("payload")]
    public required InapplicableIntentPayload Payload
    {
        // Required, and always written, even when null, because it has no WhenWritingNull
        // condition.
        get => _payload;
        init => _payload = value;
    }

    /// <inheritdoc/>
    [JsonPropertyName("reason")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason
    {
        get => _reason;
        init => _reason = value;
    }

    /// <inheritdoc/>
    [JsonPropertyName("source_project_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceProjectId
    {
        get => _sourceProjectId;
        init => _sourceProjectId = value;
    }

    /// <inheritdoc/>
    [JsonPropertyName("type")]
    public string Type
    {
        // Not required: a JSON object without "type" keeps the constructor's default, while one
        // that has it replaces the default through this init accessor.
        get => _type;
        init => _type = value;
    }

    /// <inheritdoc/>
    [JsonExtensionData]
    public IDictionary<string, JsonElement> ExtensionData
    {
        // On read, the deserializer fills this with keys that match no other property, and on
        // write they go back out as extra keys. No constructor sets it, so it is null unless
        // deserialization or an initializer fills it.
        get => _extensionData;
        init => _extensionData = value;
    }

    private readonly string? _actor;
    private readonly string? _baseHash;
    private readonly InapplicableIntentPayload _payload;
    private readonly string? _reason;
    private readonly string? _sourceProjectId;
    private readonly string _type;
    private readonly IDictionary<string, JsonElement> _extensionData;

    private Type EqualityContract
    {
        get => typeof(InapplicableIntentEvent);
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("InapplicableIntentEvent");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Actor = ");
        builder.Append((object?)Actor);
        builder.Append(", BaseHash = ");
        builder.Append((object?)BaseHash);
        builder.Append(", Payload = ");
        builder.Append((object?)Payload);
        builder.Append(", Reason = ");
        builder.Append((object?)Reason);
        builder.Append(", SourceProjectId = ");
        builder.Append((object?)SourceProjectId);
        builder.Append(", Type = ");
        builder.Append((object?)Type);
        builder.Append(", ExtensionData = ");
        // A Dictionary<,> prints as its type name, not its keys.
        builder.Append((object?)ExtensionData);
        return true;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Covers all seven fields in declaration order. For a Dictionary<,>, ExtensionData
        // contributes a reference-based hash, so equal extra keys in distinct dictionaries usually
        // hash differently.
        return (((((((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_actor)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_baseHash)) * -1521134295) + EqualityComparer<InapplicableIntentPayload>.Default.GetHashCode(_payload)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_reason)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_sourceProjectId)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(_type)) * -1521134295) + EqualityComparer<IDictionary<string, JsonElement>>.Default.GetHashCode(_extensionData);
    }

    /// <inheritdoc/>
    public bool Equals(InapplicableIntentEvent? other)
    {
        // Payload compares with its own Equals. ExtensionData compares by reference for
        // Dictionary<,>, so two events parsed from the same JSON are unequal once either one has
        // unknown keys.
        return (object)this == other || ((object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(_actor, other._actor) && EqualityComparer<string>.Default.Equals(_baseHash, other._baseHash) && EqualityComparer<InapplicableIntentPayload>.Default.Equals(_payload, other._payload) && EqualityComparer<string>.Default.Equals(_reason, other._reason) && EqualityComparer<string>.Default.Equals(_sourceProjectId, other._sourceProjectId) && EqualityComparer<string>.Default.Equals(_type, other._type) && EqualityComparer<IDictionary<string, JsonElement>>.Default.Equals(_extensionData, other._extensionData));
    }

    /// <summary>
    /// Used by with-expressions. SetsRequiredMembers lets it skip setting Payload again, and the
    /// copy shares the same payload and extension dictionary.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private InapplicableIntentEvent(InapplicableIntentEvent original)
    {
        _actor = original._actor;
        _baseHash = original._baseHash;
        _payload = original._payload;
        _reason = original._reason;
        _sourceProjectId = original._sourceProjectId;
        _type = original._type;
        _extensionData = original._extensionData;
    }

    /// <inheritdoc/>
    public InapplicableIntentEvent()
    {
        // This default tag is set before any initializer or JSON value can replace it.
        _type = "inapplicable_intent";
    }
}
