/*
 * Nine symbol dimensions, implicitly numbered 0 to 8; none are aliases.
 */
namespace RevitAddin.Core;

public enum SymbolDimension
{
    WebThickness,
    FlangeThickness,
    WebFillet,
    Depth,
    Height,
    Width,
    ISectionWebThickness,
    ISectionFlangeThickness,
    ISectionWebFilletRadius,
}
