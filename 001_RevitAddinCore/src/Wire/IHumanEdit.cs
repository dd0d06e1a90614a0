using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// One human edit told apart by its "type" tag; an unknown type is refused.
/// </summary>
[JsonConverter(typeof(IHumanEditJsonConverter))]
public interface IHumanEdit
{
}
