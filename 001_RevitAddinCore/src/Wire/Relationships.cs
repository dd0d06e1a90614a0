using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire
{
    /// <summary>
    /// Full replacement of the typed-relationship graph.
    /// </summary>
    public sealed record Relationships
    {
        /// <summary>
        /// Hash of the wire base that the relationships attach against.
        /// </summary>
        [JsonPropertyName("base_hash")]
        public required string BaseHash { get; init; }

        /// <summary>
        /// Relationship groups, one per kind present; may be empty.
        /// </summary>
        [JsonPropertyName("groups")]
        public required IReadOnlyList<RelationshipGroup> Groups { get; init; }
    }
}
