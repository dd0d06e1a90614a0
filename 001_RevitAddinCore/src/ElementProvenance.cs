/*
 * Three provenances; Unknown is zero, so an unset value reads as Unknown.
 */
namespace RevitAddin.Core;

public enum ElementProvenance
{
    Unknown,
    TouchedByPerson,
    MadeByFennoRa,
}
