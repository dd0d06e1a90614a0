// Stand-in for the product UI library (UIComponents): what a colour map is for.
namespace UIComponents;

public enum ColorMapCategory
{
    Clearance,
    Model,
    Clash,
    Completeness,
}
