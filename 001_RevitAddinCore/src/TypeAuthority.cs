/*
 * Ten authority kinds; Stated is zero, so it is the default value.
 */
namespace RevitAddin.Core;

public enum TypeAuthority
{
    Stated,
    FennoRaDecidesType,
    PickedMinted,
    Picked,
    Fallback,
    Named,
    Authored,
    Preview,
    Preferred,
    Inferred,
}
