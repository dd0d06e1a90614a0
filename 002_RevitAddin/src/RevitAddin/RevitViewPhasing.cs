/*
 * Writes a view's Phase and Phase Filter parameters. ShowNewestPhaseComplete passes the phase
 * count and each filter's presentation of four statuses to ViewPhasingPlan and returns its gap
 * text unless the choice requests a setting; then it sets the newest phase and chosen filter,
 * returning null or a refusal message. SetNewestPhase sets only the phase and discards the
 * outcome.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitViewPhasing
{
	internal static string? ShowNewestPhaseComplete(View view)
	{
		Document document = view.Document;
		ViewPhasingChoice choice = ViewPhasingPlan.Choose(document.Phases.Size, PhaseFiltersOf(document));
		if (choice.Kind != ViewPhasingKind.RequestSetting)
		{
			return choice.Gap;
		}

		ElementId phaseId = RevitCreatorSupport.NewestPhaseOf(document)!.Id;
		ElementId filterId = new(choice.FilterId!);
		if (!SetFreshViewParameter(view, BuiltInParameter.VIEW_PHASE, phaseId) ||
			!SetFreshViewParameter(view, BuiltInParameter.VIEW_PHASE_FILTER, filterId))
		{
			return "Revit refused the view's Phase or Phase Filter, so the view keeps Revit's phase settings.";
		}

		return null;
	}

	internal static void SetNewestPhase(View view)
	{
		Phase? phase = RevitCreatorSupport.NewestPhaseOf(view.Document);
		if (phase is not null)
		{
			SetFreshViewParameter(view, BuiltInParameter.VIEW_PHASE, phase.Id);
		}
	}

	private static bool SetFreshViewParameter(View view, BuiltInParameter parameter, ElementId value)
	{
		Parameter? setting = view.get_Parameter(parameter);
		// A parameter already holding the value counts as success without writing.
		if (setting?.AsElementId() == value)
		{
			return true;
		}

		// A parameter locked by a view template is freed by detaching the template, then fetched
		// again.
		if (setting?.IsReadOnly == true && view.ViewTemplateId != ElementId.InvalidElementId)
		{
			view.ViewTemplateId = ElementId.InvalidElementId;
			setting = view.get_Parameter(parameter);
		}

		// Success needs Set to return true and the value to read back unchanged.
		return setting is not null && !setting.IsReadOnly && setting.Set(value) && setting.AsElementId() == value;
	}

	private static IEnumerable<PhaseFilterShows> PhaseFiltersOf(Document document)
	{
		return (from PhaseFilter filter in new FilteredElementCollector(document).OfClass(typeof(PhaseFilter)).Cast<PhaseFilter>()
			select new PhaseFilterShows(filter.Id.Value, Presentation(filter, ElementOnPhaseStatus.New), Presentation(filter, ElementOnPhaseStatus.Existing), Presentation(filter, ElementOnPhaseStatus.Demolished), Presentation(filter, ElementOnPhaseStatus.Temporary)));
	}

	private static PhaseFilterPresentation Presentation(PhaseFilter filter, ElementOnPhaseStatus status)
	{
		// Every presentation other than DontShow and ShowOverriden maps to Shown.
		return filter.GetPhaseStatusPresentation(status) switch
		{
			PhaseStatusPresentation.DontShow => PhaseFilterPresentation.NotShown,
			PhaseStatusPresentation.ShowOverriden => PhaseFilterPresentation.ShownOverridden,
			_ => PhaseFilterPresentation.Shown
		};
	}
}
