/*
 * Elevator category on the wire via its converter; an unset value reads as Passenger.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(ElevatorInstanceElevatorKindJsonConverter))]
public enum ElevatorInstanceElevatorKind
{
    Passenger,
    Freight,
    Service,
    Accessible,
    Firefighter,
}
