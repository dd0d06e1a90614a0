/*
 * Three states a host floor can be in, with the first as the zero default.
 */
namespace RevitAddin.Core;

public enum HostFloor
{
    CreatedByFennoRa,
    NotCreatedByFennoRa,
    NotBuiltYet,
}
