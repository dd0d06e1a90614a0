namespace RevitAddin.Core;

/// <summary>What a view's phasing can be set to.</summary>
public enum ViewPhasingKind
{
    /// <summary>Set the newest phase and the chosen filter.</summary>
    RequestSetting,
    /// <summary>The document has no phase; the view keeps Revit's settings.</summary>
    NoPhase,
    /// <summary>No phase filter shows the complete model; the view keeps Revit's settings.</summary>
    NoCompleteFilter,
}
