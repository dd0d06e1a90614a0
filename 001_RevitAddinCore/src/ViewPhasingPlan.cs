namespace RevitAddin.Core;

/// <summary>Chooses a view's phasing: the newest phase shown complete.</summary>
public static class ViewPhasingPlan
{
    /// <summary>
    /// With at least one phase, the "Show Complete" filter (the lowest id when several qualify) is
    /// requested; otherwise the choice carries the gap that says why the view keeps Revit's settings.
    /// </summary>
    public static ViewPhasingChoice Choose(int phaseCount, IEnumerable<PhaseFilterShows> filters)
    {
        ArgumentNullException.ThrowIfNull(filters);
        if (phaseCount <= 0)
            return new(ViewPhasingKind.NoPhase, 0,
                "The project has no phase, so the view keeps Revit's phase settings.");
        var complete = filters.Where(filter => filter.ShowsComplete).OrderBy(filter => filter.Id).FirstOrDefault();
        return complete is null
            ? new(ViewPhasingKind.NoCompleteFilter, 0,
                "The project has no phase filter that shows new and existing elements and hides demolished and temporary ones, so the view keeps Revit's phase settings.")
            : new(ViewPhasingKind.RequestSetting, complete.Id, null);
    }
}
