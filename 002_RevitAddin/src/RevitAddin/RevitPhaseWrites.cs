using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Phase reconciliation's native I/O. Which phases a forward pass writes is
/// decided in Core's <see cref="PhaseSync"/>/<see cref="PhaseVerdict"/>; this
/// file only reads and writes what that decides.
/// </summary>
internal static class RevitPhaseWrites
{
    /// <summary>How many times phase inputs were read natively from Revit.</summary>
    internal static long NativeInputReadCount { get; private set; }

    /// <summary>
    /// Reconcile a set of elements' phases and record the outcome: report
    /// what the plan says cannot be written, then converge the rest (one
    /// transaction, one write per element).
    /// </summary>
    internal static Outcome Reconcile(
        Document document,
        string documentKey,
        ForwardApplyCoordinator coordinator,
        BindingLedger ledger,
        RevitElementCreator creator,
        IInapplicableIntentSink? sink,
        IReadOnlySet<string> reportedBefore,
        IReadOnlySet<string> createdThisPass)
    {
        var plan = PlanFor(
            document,
            documentKey,
            coordinator,
            coordinator.PhaseReconcileNames(documentKey),
            coordinator.TryGetBoundElementId,
            (id, name) => coordinator.OwnsLiveElement(documentKey, id, name),
            ledger.IsOwned,
            coordinator.CurrentDesiredPins().Untouchable.Contains,
            createdThisPass.Contains);

        foreach (var intent in plan.Findings)
        {
            sink?.Report(intent);
        }

        var failure = Write(document, creator, plan.Writes);
        if (failure is not null)
        {
            // All-or-nothing: if the phases could not be written, the load
            // is rejected.
            sink?.Report(ForwardApplyCoordinator.PreservationRefusedInapplicableIntent(
                "Reconcile Phases",
                "apply the design's phases",
                new[] { failure }));
            // The rejection is reported to the sink before the throw, so the caller still sees
            // why.
            throw new InvalidOperationException(failure);
        }

        // Baselines for written rows are recorded only once the whole write has succeeded; on
        // failure the method has already thrown.
        foreach (var write in plan.Writes)
        {
            coordinator.RecordSyncedPhases(documentKey, write.Name, write.Target);
        }

        coordinator.MarkPhasesReconciled();
        var reported = new HashSet<string>(plan.Findings.Select(intent => intent.Element));
        // A name reported before but absent from this pass's findings is reported clean.
        foreach (
            var name in reportedBefore.Where(name => !reported.Contains(name))
        )
        {
            sink?.ReportClean(name, "phases");
        }

        return new Outcome(
            reported,
            plan.ReadBacks,
            plan.Writes.Count(write => !write.StampOnly)
        );
    }

    /// <summary>
    /// The forward pass's decisions for one pass's phase names, over one
    /// snapshot of the live phase names.
    /// </summary>
    internal static Plan PlanFor(
        Document document,
        string documentKey,
        IPhaseSyncState state,
        IEnumerable<string> names,
        Func<string, long?> boundId,
        Func<long, string, bool> boundHere,
        Func<long, bool> createdByFennoRa,
        Func<string, bool> heldForPerson,
        Func<string, bool>? createdThisPass = null)
    {
        // One snapshot of phase names serves every row of the pass.
        var liveNames = RevitTrackedFieldReader.PhaseNamesOf(document);
        var writes = new List<PhaseWrite>();
        var findings = new List<InapplicableIntent>();
        var readBacks = new List<long>();

        foreach (var name in names)
        {
            var id = boundId(name);
            // Names that are unbound, or bound to an element this document does not own, are
            // skipped without a finding.
            if (id is null || !boundHere(id.Value, name))
            {
                continue;
            }

            var inputs = ReadInputs(document, id.Value);
            if (inputs is null)
            {
                continue;
            }

            // With no recorded baseline and no stamp, only an element created in this pass takes
            // its live phases as the baseline; otherwise the baseline is null.
            var live = inputs.Live;
            // The baseline is what the last forward pass converged this row
            // to, falling back to the phases stamped on the element.
            var synced =
                state.SyncedPhasesFor(documentKey, name)
                ?? inputs.Written
                ?? (createdThisPass?.Invoke(name) == true ? live : null);
            var sync = new PhaseSync(state.DesignPhasesFor(name), live, synced, liveNames);
            var verdict = PhasePlan.Judge(sync);

            if (verdict == PhaseVerdict.AdoptBaseline)
            {
                // The adopted live phases are recorded as the baseline here, during planning,
                // before any write runs, so they stay recorded even if Write later fails.
                state.RecordSyncedPhases(documentKey, name, live);
                // The live phases are adopted; a stale stamp on an element
                // this add-in created is rewritten without touching the phases.
                if (
                    createdByFennoRa(id.Value)
                    && inputs.Written is { } written
                    && written != live
                    && document.GetElement(new ElementId(id.Value)) is { } adopted
                )
                {
                    // A stamp-only write never touches the phases: DemolishedFirst is false and
                    // StampOnly is true, so the write only restamps, and Outcome.Written does not
                    // count it.
                    writes.Add(new PhaseWrite(name, adopted, live, false, true));
                }

                continue;
            }

            var element = document.GetElement(new ElementId(id.Value));
            if (element is null)
            {
                continue;
            }

            // A row held for a person is always treated as a three-way mismatch, whatever
            // ForwardBlock would decide.
            var block = heldForPerson(name)
                ? PhaseWriteBlock.ThreeWayMismatch
                : PhasePlan.ForwardBlock(
                    sync,
                    createdByFennoRa(id.Value),
                    element.ArePhasesModifiable()
                );
            // Only mismatches that ForwardBlock itself found become read-backs; held rows are left
            // out.
            if (
                block == PhaseWriteBlock.ThreeWayMismatch
                && !heldForPerson(name)
            )
            {
                readBacks.Add(id.Value);
            }

            // A row that yields a finding is reported and never written in this pass.
            if (PhasePlan.IntentFor(name, sync, block) is { } intent)
            {
                findings.Add(intent);
                continue;
            }

            if (verdict == PhaseVerdict.Resolve && block == PhaseWriteBlock.None)
            {
                // Live is not null here, because it comes from inputs that were read.
                var resolved = PhasePlan.Resolve(sync.Design, liveNames);
                writes.Add(
                    new PhaseWrite(
                        name,
                        element,
                        resolved,
                        PhasePlan.DemolishedFirst(sync.Live!, resolved, liveNames)
                    )
                );
            }
        }

        return new Plan(writes, findings, readBacks);
    }

    // One chokepoint for phase writes.
    internal static string? Write(
        Document document,
        RevitElementCreator creator,
        IReadOnlyList<PhaseWrite> writes
    )
    {
        // An empty plan opens no transaction and counts as success.
        if (writes.Count == 0)
        {
            return null;
        }

        return creator.ExecutePreservedStep(
            FennoRaTransactionName.For(TransactionOp.ReconcilePhases, "Reconcile Phases", null),
            () =>
            {
                var observations = new List<RevitNativePreservation.Observation>();
                foreach (var write in writes)
                {
                    // Every write's scope is checked before the transaction opens, so a refusal
                    // returns before anything is changed.
                    if (RevitWorksharing.WriteRefusal(document, write.Element) != StampTarget.Writable)
                    {
                        return "Phase reconciliation cannot write this native ownership or group scope.";
                    }
                    // Observations are captured before the write but accepted only after the
                    // commit and read-back both succeed.
                    observations.Add(
                        creator.CaptureNativeFields(
                            write.Element,
                            [ElementField.Phases]
                        )
                    );
                }
                using (var transaction = RevitDocumentWriteGuard.NewTransaction(document, FennoRaTransactionName.For(TransactionOp.ReconcilePhases, "Reconcile Phases", null)))
                {
                    transaction.Start();
                    // Native ownership is already proven outside this target mutation.
                    RevitInPlaceWrite.Suppress(transaction);
                    foreach (var write in writes)
                    {
                        if (!write.StampOnly)
                        {
                            Apply(document, write);
                        }

                        // The chosen phases are stamped after the physical
                        // phase writes, in the same transaction.
                        FennoRaWrittenPhases.Write(write.Element, write.Target);
                    }

                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        return "The native phase transaction did not commit.";
                    }
                }

                // Every write is read back against its target, stamp-only ones included, whose
                // target is the live phases.
                if (
                    writes.Any(write =>
                        RevitTrackedFieldReader.PhasesOf(write.Element) != write.Target
                    )
                )
                {
                    return "The requested native phases did not read back.";
                }

                foreach (var observation in observations)
                {
                    creator.AcceptNativeObservation(observation);
                }

                return null;
            },
            reason => reason is null,
            reason => reason!
        );
    }

    private static void Apply(Document document, PhaseWrite write)
    {
        var created = PhaseIdOf(document, write.Target.Created);
        var demolished = PhaseIdOf(document, write.Target.Demolished);

        // Revit refuses any phase pair where the creating phase would come
        // after the demolishing one, so the two are set in the order the
        // pair requires.
        if (write.DemolishedFirst)
        {
            // With phases P1 < P2 < P3 < P4, moving from (P3, P4) to (P1, P2) needs created set
            // first, because demolished P2 under created P3 is refused. Moving from (P1, P2) to
            // (P3, P4) needs demolished set first.
            write.Element.DemolishedPhaseId = demolished;
        }

        // A created name that is null or matches no phase leaves the current created phase as it
        // is. The demolished phase is assigned even when its id is invalid.
        if (created != ElementId.InvalidElementId)
        {
            write.Element.CreatedPhaseId = created;
        }

        if (!write.DemolishedFirst)
        {
            write.Element.DemolishedPhaseId = demolished;
        }
    }

    private static ElementId PhaseIdOf(Document document, string? name)
    {
        if (name is null)
        {
            return ElementId.InvalidElementId;
        }

        // The first phase whose name matches exactly, with case counted, wins; names that match
        // nothing give an invalid id.
        return document
                .Phases.Cast<Phase>()
                .FirstOrDefault(phase => phase.Name == name)
                ?.Id
            ?? ElementId.InvalidElementId;
    }

    private static PhaseInputs? ReadInputs(Document document, long id)
    {
        // Outside a transaction, the current write audit's read cache serves
        // the inputs when there is one; otherwise they are read natively.
        if (!document.IsModifiable && RevitDocumentWriteGuard.CurrentAudit(document)?.ReadCache is { } cache)
        {
            // The cache holds JSON, so a missing or phaseless element round-trips as null and the
            // row is skipped.
            return System.Text.Json.JsonSerializer.Deserialize<PhaseInputs>(
                cache.Read(id, "phase-inputs", () => System.Text.Json.JsonSerializer.Serialize(ReadNativeInputs(document, id)), true, false));
        }

        return ReadNativeInputs(document, id);
    }

    private static PhaseInputs? ReadNativeInputs(Document document, long id)
    {
        // Counted on every native read, including cache misses and reads that find no element.
        NativeInputReadCount++;
        if (document.GetElement(new ElementId(id)) is not { } element || !element.HasPhases())
        {
            return null;
        }

        return new PhaseInputs(
            RevitTrackedFieldReader.PhasesOf(element),
            FennoRaWrittenPhases.Read(element));
    }

    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    private sealed record PhaseInputs(PhaseNames Live, PhaseNames? Written);

    /// <summary>
    /// What one pass does about an element's phases.
    /// </summary>
    internal sealed record PhaseWrite(
        string Name,
        Element Element,
        PhaseNames Target,
        bool DemolishedFirst,
        bool StampOnly = false);

    internal sealed record Plan(
        IReadOnlyList<PhaseWrite> Writes,
        IReadOnlyList<InapplicableIntent> Findings,
        IReadOnlyList<long> ReadBacks);

    /// <summary>
    /// Reconcile's result: the names still reported, the host ids whose phase
    /// writes were blocked and how many elements had their phases written.
    /// </summary>
    internal sealed record Outcome(
        IReadOnlySet<string> Reported,
        IReadOnlyCollection<long> ReadBacks,
        int Written);
}
