namespace RevitAddin.Core;

public enum PhaseVerdict
{
    Refused,
    Differs,
    Same,
    AdoptBaseline,
    Resolve,
    InSync,
}
