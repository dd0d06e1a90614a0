/*
 * Describes one MEP connector as a JSON wire record. Origin, direction and domain are required,
 * while size, shape, flow direction and system name are optional and are left out of the output
 * when null. A private copy constructor carries every property, including the base data, into
 * `with` copies.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record Connector : WireEntityData
{
    [JsonPropertyName("diameter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Diameter { get; init; }

    /// <summary>
    /// Because System.Text.Json honours the required keyword, a payload without "direction" fails
    /// to deserialize.
    /// </summary>
    [JsonPropertyName("direction")]
    public required Vector Direction { get; init; }

    [JsonPropertyName("domain")]
    public required MepDomain Domain { get; init; }

    [JsonPropertyName("flow_direction")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FlowDirection? FlowDirection { get; init; }

    [JsonPropertyName("height")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Height { get; init; }

    [JsonPropertyName("origin")]
    public required Point Origin { get; init; }

    [JsonPropertyName("shape")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ConnectorShape? Shape { get; init; }

    [JsonPropertyName("system_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SystemName { get; init; }

    [JsonPropertyName("width")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Length? Width { get; init; }

    /// <summary>
    /// Used by `with` expressions to clone. SetsRequiredMembers lets it compile without an object
    /// initializer, since it assigns every required property itself.
    /// </summary>
    [SetsRequiredMembers]
    private Connector(Connector original)
        : base(original)
    {
        Diameter = original.Diameter;
        Direction = original.Direction;
        Domain = original.Domain;
        FlowDirection = original.FlowDirection;
        Height = original.Height;
        Origin = original.Origin;
        Shape = original.Shape;
        SystemName = original.SystemName;
        Width = original.Width;
    }

    public Connector()
    {
    }
}
