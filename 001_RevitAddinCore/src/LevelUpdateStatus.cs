/*
 * Level update statuses, with RolledBack as the zero default value.
 */
namespace RevitAddin.Core;

public enum LevelUpdateStatus
{
    RolledBack,
    Updated,
    Failed,
    Unavailable,
}
