/*
 * Five joint kinds, each with one alias sharing its value; Takeoff is zero, the default.
 */
namespace RevitAddin.Core;

public enum MepJointKind
{
    Takeoff,
    Unsupported,
    Connect,
    Elbow,
    Transition,
    TapToTap = Unsupported,
    TapAtPoint = Takeoff,
    Direct = Connect,
    ElbowToPeer = Elbow,
    TransitionToPeer = Transition,
}
