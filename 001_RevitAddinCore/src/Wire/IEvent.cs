using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// An event told apart by its "type" tag; an unknown type reads as UnknownEvent.
/// </summary>
[JsonConverter(typeof(IEventJsonConverter))]
public interface IEvent
{
}
