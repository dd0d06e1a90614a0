namespace RevitAddin.Core;

public enum FieldMatch
{
    Unreadable,
    Design,
    OtherAppStamp,
    Drift,
    Caller,
    Converged,
    Differs,
    Foreign,
    KeepsCurrentPersons,
    LastWrite,
    Matches,
    Neither,
    Record,
    Uncorroborated,
    Unobserved,
    WriterStates,
    WritesRequest,
    Unknown,
    Independent,
    Satisfied,
    SatisfiedByLastWrite,
    NotVerifiable,
}
