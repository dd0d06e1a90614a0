/*
 * Three reasons a core boundary is declined; CoreFreeBeneficial shares NoCoreLayer's value.
 */
namespace RevitAddin.Core;

public enum CoreBoundaryDecline
{
    StatedCountsDoNotFit,
    NoCoreLayer,
    ShellPrioritiesDescend,
    CoreFreeBeneficial = NoCoreLayer,
}
