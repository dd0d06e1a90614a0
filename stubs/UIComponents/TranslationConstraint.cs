// Stand-in for the product UI library (UIComponents): how ICP alignment may move a cloud.
namespace UIComponents;

public enum TranslationConstraint
{
    None,
    PerpendicularToZAxis,
    AlongZAxis,
}
