/*
 * Six distinct causes; HumanCorrected aliases HumanEditWins, so the two compare equal.
 */
namespace RevitAddin.Core;

public enum SymbolSizeSubstitutionCause
{
    MintFailed,
    MintUnavailable,
    HumanEditWins,
    NoMatchingType,
    NotWritable,
    SmallestGreaterFamily,
    HumanCorrected = HumanEditWins,
}
