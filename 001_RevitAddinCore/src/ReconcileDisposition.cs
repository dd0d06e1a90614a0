namespace RevitAddin.Core;

public enum ReconcileDisposition
{
    Rebound,
    ReboundViaOtherCategory,
    ReboundViaOpeningClass,
    ReboundViaFullScan,
    Gap,
}
