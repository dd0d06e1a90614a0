namespace RevitAddin.Core;

public enum NativeEffectChange
{
    Added,
    Deleted,
    Modified,
    // The level provisioner's names: a dependent the deletion would remove, one it changed.
    Removed = Deleted,
    Changed = Modified,
}
