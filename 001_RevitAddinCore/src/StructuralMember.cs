/*
 * Three member kinds, implicitly numbered 0 to 2 in declaration order.
 */
namespace RevitAddin.Core;

public enum StructuralMember
{
    Framing,
    Column,
    Beam,
}
