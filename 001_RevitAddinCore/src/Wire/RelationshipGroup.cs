using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire
{
    /// <summary>
    /// One directed-typed relationship between element-id sets.
    /// </summary>
    public sealed record RelationshipGroup
    {
        /// <summary>
        /// Relationship kind, a <see cref="RelationshipKind" /> value.
        /// </summary>
        [JsonPropertyName("kind")]
        public required string Kind { get; init; }

        /// <summary>
        /// Source element ids.
        /// </summary>
        [JsonPropertyName("sources")]
        public required IReadOnlyList<string> Sources { get; init; }

        /// <summary>
        /// Target element ids.
        /// </summary>
        [JsonPropertyName("targets")]
        public required IReadOnlyList<string> Targets { get; init; }
    }
}
