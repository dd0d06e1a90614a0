using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Attribute category for types and instances.
/// </summary>
public sealed record Category : WireEntityData
{
    /// <summary>
    /// Gets the required Name.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Initializes a new instance of the <see cref="Category"/> class.
    /// </summary>
    public Category()
    {
    }

    /// <summary>
    /// Copy constructor behind `with` on Category; Name must be copied here to honour
    /// SetsRequiredMembers.
    /// </summary>
    [SetsRequiredMembers]
    private Category(Category original)
        : base(original)
    {
        this.Name = original.Name;
    }
}
