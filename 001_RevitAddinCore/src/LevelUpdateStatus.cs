namespace RevitAddin.Core;

public enum LevelUpdateStatus
{
    RolledBack,
}
