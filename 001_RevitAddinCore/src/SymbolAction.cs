/*
 * Four symbol actions with implicit values 0 to 3; none aliased.
 */
namespace RevitAddin.Core;

public enum SymbolAction
{
    PlaceExisting,
    Substitute,
    Mint,
    Use,
}
