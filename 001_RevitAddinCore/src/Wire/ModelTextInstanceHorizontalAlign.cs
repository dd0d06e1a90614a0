/*
 * Horizontal text alignment, Left, Center or Right, via its own converter.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(ModelTextInstanceHorizontalAlignJsonConverter))]
public enum ModelTextInstanceHorizontalAlign { Left, Center, Right }
