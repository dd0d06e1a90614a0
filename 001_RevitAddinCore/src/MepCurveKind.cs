/*
 * Four MEP curve kinds; Duct is zero, so a default value reads as Duct.
 */
namespace RevitAddin.Core;

public enum MepCurveKind
{
    Duct,
    Pipe,
    CableTray,
    Conduit,
}
