/*
 * Three framing roles, with Beam as the zero default.
 */
namespace RevitAddin.Core;

public enum FramingRole
{
    Beam,
    Brace,
    Column,
}
