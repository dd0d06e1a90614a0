/*
 * Four halt states; None is zero, so a default SyncHalt is None.
 */
namespace RevitAddin.Core;

public enum SyncHalt
{
    None,
    PauseOrHardStop,
    WireSchemaAlone,
    PauseOrHardStopAndWireSchema,
}
