/*
 * Three curtain parts numbered 0 to 2; an unset value reads as Panel.
 */
namespace RevitAddin.Core;

public enum CurtainPart
{
    Panel,
    GridLine,
    Mullion,
}
