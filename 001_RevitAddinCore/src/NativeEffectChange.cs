namespace RevitAddin.Core;

public enum NativeEffectChange
{
    Added,
    Deleted,
    Modified,
    Removed,
    Changed,
}
