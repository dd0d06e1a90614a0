namespace RevitAddin.Core;

public enum MepSystemTypeAction
{
    Create,
    Refuse,
    Use,
    ManualRefused,
    Join,
}
