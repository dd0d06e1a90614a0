/*
 * Host thickness verdicts: Match or Fallback, with Honored equal to Match.
 */
namespace RevitAddin.Core;

public enum HostThicknessVerdict
{
    Match,
    Fallback,
    Honored = Match,
}
