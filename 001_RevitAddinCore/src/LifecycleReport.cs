/*
 * Four lifecycle reports; None is zero, so the default value reads as None.
 */
namespace RevitAddin.Core;

public enum LifecycleReport
{
    None,
    NotOwned,
    Refused,
    Gone,
}
