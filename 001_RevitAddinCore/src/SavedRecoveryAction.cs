namespace RevitAddin.Core;

public enum SavedRecoveryAction
{
    AdoptReflected,
    Submit,
    Answer,
}
