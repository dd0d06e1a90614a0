namespace RevitAddin.Core;

public enum MepJointKind
{
    Takeoff,
    Unsupported,
    Connect,
    Elbow,
    Transition,
}
