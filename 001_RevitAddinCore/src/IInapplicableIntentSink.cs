namespace RevitAddin.Core;

/// <summary>
/// Where the ApplicabilityGate reports what Revit refused. One instance belongs to ONE front-end call and
/// is drained when that call's result is serialized -- the same per-call ownership FaceBindingRegistry and
/// MountingDirectiveRegistry have, for the same reason: no ledger survives a call, so there is nothing to
/// clean up after a timeout and a second call cannot inherit the first one's refusals.
/// </summary>
public interface IInapplicableIntentSink
{
    /// <summary>
    /// Records one refusal. A parameter whose live state cannot honour a mutation must not be written;
    /// this carries the value that actually reached state.
    /// </summary>
    void Report(InapplicableIntent inapplicableIntent);

    /// <summary>
    /// The field ended this call with nothing refused against it -- absence as a FACT, not an omission.
    /// This is what makes "it worked now" an assertion rather than a shrug: without it the model's only
    /// evidence that a child kept its identical input is a warning it was told to ignore, so a repeated
    /// batch marks a healed child line-for-line the same as one still being refused.
    /// </summary>
    void ReportClean(string element, string field);

    /// <summary>
    /// Named separately from ReportClean so a reversal is a TYPED act rather than the sink's convention: retracting the MERGED
    /// report discards the source's contribution. ReportClean is the honest default for implementations that hold no opinion
    /// about MERGED-away sources.
    /// </summary>
    void ReportSuperseded(string element, string field) => ReportClean(element, field);
}
