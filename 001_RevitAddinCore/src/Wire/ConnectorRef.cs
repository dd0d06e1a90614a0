/*
 * Points at one connector of an element by the element's string id and a connector index, both
 * required on the wire. The copy constructor keeps both, along with the base data, in `with`
 * copies.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

public sealed record ConnectorRef : WireEntityData
{
    [JsonPropertyName("connector_index")]
    public required long ConnectorIndex { get; init; }

    [JsonPropertyName("element_id")]
    public required string ElementId { get; init; }

    [SetsRequiredMembers]
    private ConnectorRef(ConnectorRef original)
        : base(original)
    {
        ConnectorIndex = original.ConnectorIndex;
        ElementId = original.ElementId;
    }

    public ConnectorRef()
    {
    }
}
