/*
 * Seven loadable family kinds; Door, listed first, is zero, the default value.
 */
namespace RevitAddin.Core;

public enum LoadableFamilyKind
{
    Door,
    Window,
    Column,
    Beam,
    Brace,
    Footing,
    Component,
}
