using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Creates a named floor plan for each intended level that lacks one.
/// </summary>
internal sealed class RevitViewProvisioner
{
	private readonly ILogger _log;
	private readonly RevitElementCreator? _creator;

	internal RevitViewProvisioner(ILogger log, RevitElementCreator? creator = null)
	{
		_log = log ?? throw new ArgumentNullException(nameof(log));
		_creator = creator;
	}

	/// <summary>
	/// The intended levels whose floor plans don't exist yet.
	/// </summary>
	internal static IReadOnlyList<LevelSpec> MissingAutomaticPlans(Document document, IReadOnlyList<LevelSpec> specs)
	{
		return MissingAutomaticPlans(IndexLevels(document), LevelsWithFloorPlans(document), specs);
	}

	/// <summary>
	/// Levels that already have a floor plan on the newest phase.
	/// </summary>
	private static HashSet<long> LevelsWithFloorPlans(Document document)
	{
		// With no phase, InvalidElementId goes to the phase check.
		ElementId phase = RevitCreatorSupport.NewestPhaseOf(document)?.Id ?? ElementId.InvalidElementId;
		return (from ViewPlan view in new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
			where !view.IsTemplate && view.ViewType == ViewType.FloorPlan && view.GenLevel is not null && RevitCreatorSupport.IsViewOnPhase(view, phase)
			select view.GenLevel.Id.Value).ToHashSet();
	}

	/// <remarks>
	/// Pure over pre-indexed inputs: the same level resolution <see cref="EnsureViews"/> uses.
	/// </remarks>
	private static IReadOnlyList<LevelSpec> MissingAutomaticPlans(LevelLookup levels, HashSet<long> withPlans, IReadOnlyList<LevelSpec> specs)
	{
		// Specs whose level cannot be resolved are dropped here without a log entry. Order follows
		// PlansToCreate.
		return (from spec in ViewProvisionPlan.Compute(specs).PlansToCreate
			let level = ResolveLevel(levels, spec)
			where level is not null && !FennoRaViewMark.IsLevelProvisioned(level) && !withPlans.Contains(level.Id.Value)
			select spec).ToArray();
	}

	/// <remarks>
	/// Each missing plan runs in its own transaction: a plan Revit refuses is reported through
	/// <paramref name="onRefused"/> while the other plans still land. Without
	/// <paramref name="onRefused"/>, the first refusal throws.
	/// </remarks>
	public int EnsureViews(Document document, IReadOnlyList<LevelSpec> specs, Action<LevelSpec, string>? onRefused = null)
	{
		ArgumentNullException.ThrowIfNull(document);
		ArgumentNullException.ThrowIfNull(specs);

		// The one lookup serves both the candidate pass and the loop, so each spec resolves to the
		// same level in both.
		LevelLookup levels = IndexLevels(document);
		IReadOnlyList<LevelSpec> missing = MissingAutomaticPlans(levels, LevelsWithFloorPlans(document), specs);
		if (missing.Count == 0)
		{
			return 0;
		}

		ElementId floorPlanVft = ArchitecturalFloorPlanVft(document);
		// With no floor-plan type, nothing is created and onRefused is never called.
		if (floorPlanVft == ElementId.InvalidElementId)
		{
			_log.Warning("forward apply: no FloorPlan ViewFamilyType; skipping view provisioning");
			return 0;
		}

		ElementId phase = RevitCreatorSupport.NewestPhaseOf(document)?.Id ?? ElementId.InvalidElementId;
		// The creator's preservation is reused when there is one, so plans created here are
		// recorded there.
		RevitNativePreservation preservation = _creator?.Preservation ?? new RevitNativePreservation(document);

		int created = 0;
		foreach (LevelSpec spec in missing)
		{
			Level? level = ResolveLevel(levels, spec);
			if (level is null)
			{
				_log.Warning("forward apply: no Revit level for story {Name}; skipping plan", spec.Name);
				continue;
			}

			// Re-checked: the level may have been marked since the candidate pass.
			if (FennoRaViewMark.IsLevelProvisioned(level))
			{
				continue;
			}

			// A level Revit has already refused keeps its standing reason instead of taking a
			// transaction just to be refused again.
			string? held = _creator?.FloorPlanRefusals.HeldReason(document, level);
			string? reason = held ?? ProvisionPlan(document, level, floorPlanVft, phase, preservation, null, _log);
			if (reason is not null)
			{
				// Only a fresh refusal is remembered and logged as an error. A held one logs at
				// debug.
				if (held is null)
				{
					_creator?.FloorPlanRefusals.Refuse(document, level, reason);
					_log.Error("Floor-plan provisioning refused for {Level}: {Reason}", level.Name, reason);
				}
				else
				{
					_log.Debug("forward apply: floor plan for {Level} stays refused (no level or plan around it changed): {Reason}", level.Name, reason);
				}

				// The refusal is remembered before the throw, and plans already created in this
				// loop stay committed.
				if (onRefused is null)
				{
					throw new InvalidOperationException("Floor-plan provisioning refused for " + level.Name + ": " + reason);
				}

				onRefused(spec, reason);
				continue;
			}

			_creator?.FloorPlanRefusals.Landed(document, level);
			created++;
			_log.Debug("forward apply: provisioned Lanlafen AI floor plan for level {Name}", level.Name);
		}

		// Skipped and refused levels are not counted.
		return created;
	}

	/// <summary>
	/// Provisions a floor plan on each given level and returns the levels that got none, with the
	/// reason. <paramref name="keep"/> runs inside the transaction once the new plan is placed and
	/// regenerated; a reason it returns rolls that plan back.
	/// </summary>
	internal static IReadOnlyList<(Level Level, string Reason)> ProvisionPlans(
		Document document, IReadOnlyList<Level> levels, Func<ViewPlan, string?> keep, ILogger log)
	{
		ElementId floorPlanVft = ArchitecturalFloorPlanVft(document);
		if (floorPlanVft == ElementId.InvalidElementId)
		{
			// Every level gets the same reason, and nothing is written.
			return [.. levels.Select(level => (level, Reason: "the document has no floor-plan view type"))];
		}

		ElementId phase = RevitCreatorSupport.NewestPhaseOf(document)?.Id ?? ElementId.InvalidElementId;
		// A fresh preservation per call, so the plans it records stay with this call only.
		RevitNativePreservation preservation = new(document);
		List<(Level Level, string Reason)> missing = [];
		foreach (Level level in levels)
		{
			string? reason = ProvisionPlan(document, level, floorPlanVft, phase, preservation, keep, log);
			if (reason is not null)
			{
				missing.Add((level, reason));
			}
		}

		return missing;
	}

	/// <remarks>Reads the written plan back after the commit and refuses it unless it matches the
	/// intended level.</remarks>
	private static string? ProvisionPlan(Document document, Level level, ElementId floorPlanVft, ElementId workingPhase,
		RevitNativePreservation preservation, Func<ViewPlan, string?>? keep = null, ILogger? log = null)
	{
		// Captured before the write so the read-back can detect the level being swapped.
		string levelUid = level.UniqueId;
		// A null reason from the body counts as success. A refusal is logged and turned into a
		// reason string.
		return preservation.ExecuteKeepingRefusal(
			FennoRaTransactionName.For(TransactionOp.ProvisionFloorPlan, "Provision Floor Plan"),
			() =>
			{
				// Taken before the transaction, so it reflects the level's metadata before the
				// mark is stamped.
				RevitNativePreservation.Observation observation = preservation.CaptureMetadataObservation(new[] { level },
					new HashSet<Guid> { FennoRaViewMark.SchemaGuid });
				ViewPlan view;
				using (Transaction transaction = RevitDocumentWriteGuard.NewTransaction(document, FennoRaTransactionName.For(TransactionOp.ProvisionFloorPlan, "Provision View")))
				{
					transaction.Start();
					RevitInPlaceWrite.Suppress(transaction);
					view = ViewPlan.Create(document, floorPlanVft, level.Id);
					// A refused name leaves Revit's default and does not fail the plan.
					TrySetName(view, ProvisionedPlan.NameFor(level.Name), log);
					RevitViewPhasing.SetNewestPhase(view);
					FennoRaViewMark.StampViewAuthored(view);
					FennoRaViewMark.StampLevelProvisioned(level);
					if (keep is not null)
					{
						// Regenerated so keep inspects the placed view rather than a stale one.
						document.Regenerate();
						string? held = keep(view);
						if (held is not null)
						{
							// The rollback also discards the new view and the level's provisioning
							// mark.
							transaction.RollBack();
							return held;
						}
					}

					switch (transaction.Commit())
					{
						case TransactionStatus.Committed:
							break;
						// Any status other than Committed becomes a refusal.
						case var refused:
							return "The floor-plan transaction did not commit.";
					}
				}

				// Read back on the committed document: the level by unique id, the generating
				// level by id, both marks, and the view's phase.
				if (level.UniqueId != levelUid ||
					view.GenLevel?.Id != level.Id ||
					!FennoRaViewMark.MatchesWrittenValue(view) ||
					!FennoRaViewMark.MatchesWrittenValue(level) ||
					(workingPhase != ElementId.InvalidElementId && view.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId() != workingPhase))
				{
					return "The floor plan or its provisioning mark did not read back on the intended level.";
				}

				// Recorded and enlisted only after the read-back passes, so a refused plan is
				// never recorded.
				preservation.RecordCreatedViewPlan(view);
				preservation.Enlist(observation);
				return null;
			},
			reason => reason is null,
			refusal =>
			{
				log?.Warning("forward apply: the floor plan step for {Level} was refused: {Refusal}", level.Name, refusal.Message);
				return ViewProvisionRefusals<Document>.Reason(refusal);
			});
	}

	private sealed record LevelLookup(Level[] Levels, LevelCandidate[] Candidates, IReadOnlyDictionary<long, Level> ByElevation);

	/// <summary>
	/// Indexes the document's levels once per pass: ordered by id, as resolution candidates, and
	/// by elevation key (the first level per key).
	/// </summary>
	private static LevelLookup IndexLevels(Document document)
	{
		// Ordered by id, so Candidates and Levels share indexes. At each elevation key, the lowest
		// id wins.
		Level[] levels =
		[
			.. new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(level => level.Id.Value)
		];
		return new LevelLookup(levels, [.. levels.Select(RevitCreatorSupport.CandidateOf)],
			levels.GroupBy(level => ViewProvisionPlan.LevelProvisionKey(RevitCreatorSupport.Meters(RevitLevelElevation.ProjectFeet(level))))
				.ToDictionary(group => group.Key, group => group.First()));
	}

	/// <remarks>
	/// Identity (spec name and unique id) first, else the elevation key.
	/// </remarks>
	private static Level? ResolveLevel(LevelLookup levels, LevelSpec spec)
	{
		// A negative index means no identity match. An elevation-key miss then yields null.
		int index = LevelResolution.IdentityIndex(levels.Candidates, new LevelRef(spec.Name, spec.Uid));
		return index < 0 ? levels.ByElevation.GetValueOrDefault(ViewProvisionPlan.LevelProvisionKey(spec.ElevationMeters)) : levels.Levels[index];
	}

	/// <summary>Revit refusing the preferred name is legitimate (a user view already holds it), so it only logs.</summary>
	private static void TrySetName(View view, string preferred, ILogger? log)
	{
		try
		{
			view.Name = preferred;
		}
		catch (Autodesk.Revit.Exceptions.ArgumentException)
		{
			log?.Warning("view name {Name} taken; leaving Revit default", preferred);
		}
	}

	/// <summary>
	/// Chooses among the document's floor-plan family types: one whose name contains "arch" when
	/// present, else the first.
	/// </summary>
	private static ElementId ArchitecturalFloorPlanVft(Document document)
	{
		List<ViewFamilyType> architectural = [.. new FilteredElementCollector(document)
			.OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
			.Where(t => t.ViewFamily == ViewFamily.FloorPlan)];
		// Case-insensitive substring, so "Architectural" or "ARCH" qualifies. Ties go to collector
		// order.
		ViewFamilyType? chosen = architectural.FirstOrDefault(t => t.Name.IndexOf("arch", StringComparison.OrdinalIgnoreCase) >= 0)
			?? architectural.FirstOrDefault();
		return chosen?.Id ?? ElementId.InvalidElementId;
	}
}
