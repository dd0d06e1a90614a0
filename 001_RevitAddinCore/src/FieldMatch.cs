/*
 * Sixteen distinct values from Unreadable at zero; the trailing names alias them, so
 * SatisfiedByLastWrite equals Differs, not LastWrite or Converged.
 */
namespace RevitAddin.Core;

public enum FieldMatch
{
    Unreadable,
    Design,
    Drift,
    Caller,
    Converged,
    Differs,
    Foreign,
    KeepsCurrentPersons,
    LastWrite,
    Neither,
    Record,
    Uncorroborated,
    Unobserved,
    WritesRequest,
    Unknown,
    Independent,
    OtherAppStamp = LastWrite,
    WriterStates = LastWrite,
    Matches = Converged,
    Satisfied = Converged,
    SatisfiedByLastWrite = Differs,
    NotVerifiable = Unknown,
}
