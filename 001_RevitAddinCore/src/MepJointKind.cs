namespace RevitAddin.Core;

public enum MepJointKind
{
    Takeoff,
    Unsupported,
    Connect,
    Elbow,
    Transition,
    TapToTap,
    TapAtPoint,
    Direct,
    ElbowToPeer,
    TransitionToPeer,
}
