/*
 * Runs the floor-plan part of an apply. It finds the automatic plans the document lacks, tries to
 * create them while collecting each refusal reason by level name, and then recomputes what is
 * still missing. Next it releases floor-plan refusals for levels that now have a plan and hands
 * the released rooms to the revive callback. Finally it reports every plan that ViewProvisionPlan
 * intends to create, either as held with a reason or as clean.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>The apply's floor-plan pass: the release and the provision.</summary>
internal sealed class RevitAutomaticPlanProvisioner
{
    private readonly ILogger _log;
    private readonly RevitElementCreator _creator;
    private readonly ListInapplicableIntentSink? _findings;
    private readonly System.Func<IEnumerable<string>, bool>? _reviveRefused;

    public RevitAutomaticPlanProvisioner(
        ILogger log,
        RevitElementCreator creator,
        ListInapplicableIntentSink? findings,
        System.Func<IEnumerable<string>, bool>? reviveRefused = null)
    {
        _log = log;
        _creator = creator;
        _findings = findings;
        _reviveRefused = reviveRefused;
    }

    internal void Apply(Document document, IReadOnlyList<LevelSpec> specs)
    {
        var built = RevitViewProvisioner.MissingAutomaticPlans(document, specs);
        // Keyed ordinally by level name; a later refusal for the same level overwrites the earlier
        // one.
        var refusals = new Dictionary<string, string>(StringComparer.Ordinal);
        if (built.Count > 0)
        {
            new RevitViewProvisioner(_log, _creator).EnsureViews(document, built, (spec, reason) =>
                refusals[spec.DslName] = reason);
            // Recomputed, so built keeps only the plans still missing after EnsureViews.
            built = RevitViewProvisioner.MissingAutomaticPlans(document, specs);
        }

        // The release runs even when no plan was missing at the start of this pass.
        _creator.FloorPlanRefusals.ReleaseLevelsWithAPlan(document);
        var released = _creator.FloorPlanRefusals.TakeReleased();
        if (released is { Length: > 0 })
        {
            _log.Information(
                "forward apply: floor plans stand; trying again the rooms held behind them ({Rooms})",
                string.Join(", ", released));
            // Skipped when no callback was given; its result is not used.
            _reviveRefused?.Invoke(released);
        }

        const string MissingFloorPlanType =
            "No suitable floor-plan view type is available. Create a Revit floor plan for operations that require one.";
        // `built` is every automatic plan the document is still missing after this pass.
        var missingNow = built.Select(static spec => spec.DslName).ToHashSet(StringComparer.Ordinal);
        // Every level the plan would create is reported: held where its plan is
        // still missing, clean where it stands.
        foreach (var intended in ViewProvisionPlan.Compute(specs).PlansToCreate)
        {
            if (missingNow.Contains(intended.DslName))
            {
                // Uses the refusal recorded by EnsureViews if there is one, and otherwise the
                // generic message about a missing view type.
                var reason = refusals.GetValueOrDefault(intended.DslName) ?? MissingFloorPlanType;
                _findings?.ReportProduced(
                    new InapplicableIntent(
                        intended.DslName,
                        "documentation_view",
                        "Optional floor plan",
                        "No plan created",
                        reason,
                        "high"),
                    this);
                _log.Warning("Documentation view unavailable for {Level}: {Reason}", intended.DslName, reason);
            }
            else
            {
                // A plan that now stands is reported as produced cleanly, whether it was created
                // in this pass or already existed.
                _findings?.ReportCleanProduced(intended.DslName, "documentation_view", this);
            }
        }
    }
}
