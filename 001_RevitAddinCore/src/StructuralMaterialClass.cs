/*
 * Four material classes, implicitly numbered 0 to 3 in declaration order.
 */
namespace RevitAddin.Core;

public enum StructuralMaterialClass
{
    Wood,
    Steel,
    Concrete,
    ReinforcedConcrete,
}
