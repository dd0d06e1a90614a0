/*
 * Seven lifecycle states with no aliases; Pending is zero and so the default.
 */
namespace RevitAddin.Core;

public enum ElementState
{
    Pending,
    Applied,
    Refused,
    Unsatisfiable,
    Blocked,
    Vetoed,
    Corrupt,
}
