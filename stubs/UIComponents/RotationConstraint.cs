// Stand-in for the product UI library (UIComponents): how ICP alignment may turn a cloud.
namespace UIComponents;

public enum RotationConstraint
{
    None,
    AroundZAxis,
    Free,
}
