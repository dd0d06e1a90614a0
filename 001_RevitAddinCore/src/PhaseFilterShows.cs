namespace RevitAddin.Core;

/// <summary>A phase filter of the document and how it presents each phase status.</summary>
public sealed record PhaseFilterShows(
    long Id,
    PhaseFilterPresentation New,
    PhaseFilterPresentation Existing,
    PhaseFilterPresentation Demolished,
    PhaseFilterPresentation Temporary)
{
    /// <summary>Revit's "Show Complete": new and existing by category, demolished and temporary hidden.</summary>
    public bool ShowsComplete =>
        New == PhaseFilterPresentation.Shown
        && Existing == PhaseFilterPresentation.Shown
        && Demolished == PhaseFilterPresentation.NotShown
        && Temporary == PhaseFilterPresentation.NotShown;
}
