/*
 * Landing type actions, where Assembled, NoMonolithicSource and Duplicate alias three of the
 * values.
 */
namespace RevitAddin.Core;

public enum LandingTypeAction
{
    Keep,
    AssembledStair,
    NoMonolithicType,
    Use,
    Copy,
    Assembled = AssembledStair,
    NoMonolithicSource = NoMonolithicType,
    Duplicate = Copy,
}
