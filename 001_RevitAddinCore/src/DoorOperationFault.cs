/*
 * Three faults; None is zero, and Unmodeled shares Undecodable's value.
 */
namespace RevitAddin.Core;

public enum DoorOperationFault
{
    None,
    Undecodable,
    Unrecognised,
    Unmodeled = Undecodable,
}
