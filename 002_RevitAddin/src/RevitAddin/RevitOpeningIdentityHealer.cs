/*
 * Finds every element carrying a substitution stamp and drops those the per-document write fence
 * rejects. For each remaining one it asks OpeningIdentityHeal.Decide for a verdict, using the
 * stamped record, the live placed symbol, the project's door or window symbols and the facts
 * declared by the authored symbol. A Heal verdict switches the instance to the authored symbol in
 * one guarded transaction and then clears the stamp in a second one. Retire verdicts only clear
 * the stamp, and Keep verdicts write nothing. An exception on one element is logged and the sweep
 * moves on. After the loop, the ids of re-typed hosts go to TrackedFieldsWritten, and OnActed
 * fires if any transaction committed.
 */
namespace RevitAddin;

using System.Diagnostics;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

/// Puts a door or window whose placed family:type was stamped as a substitute back
/// to the authored family:type when the heal verdict allows it, and otherwise
/// retires a stamp that no longer applies.
public sealed class RevitOpeningIdentityHealer
{
    private readonly ILogger _log;
    /// <summary>
    /// Optional sink; when it is null, clean reports for healed or retired stamps are simply
    /// skipped.
    /// </summary>
    private readonly IInapplicableIntentSink? _inapplicableIntents;

    public RevitOpeningIdentityHealer(ILogger log, IInapplicableIntentSink? inapplicableIntents)
    {
        // The logger is required because every verdict branch except Keep logs.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
    }

    /// <summary>
    /// Raised at most once per sweep, after the loop, when at least one re-type or stamp retirement
    /// committed.
    /// </summary>
    public Action? OnActed { get; set; }

    /// Fires once per sweep with the ids of the hosts re-typed in it; it does not fire
    /// when nothing was re-typed. A sweep that only retires stamps writes no tracked
    /// field. `document` is the Revit document the sweep ran against.
    public Action<Document, IReadOnlyCollection<long>>? TrackedFieldsWritten { get; set; }
    /// <summary>
    /// Receives the stamp's source name once for each element whose re-type landed; it is not
    /// raised for retirements.
    /// </summary>
    public Action<string>? Healed { get; set; }

    /// Per-document write-fence predicate. Null or absent denies every write.
    public Func<Document, Func<long, bool>>? MayWrite { get; set; }

    /// The per-element design-type authority of the open document. Null or absent
    /// reads as "no authority" for every element.
    public Func<Document, Func<long, TypeAuthority?>>? DesignTypeAuthority { get; set; }

    /// Heals every element carrying a substitution stamp that the write fence allows.
    public void Sweep(Document document)
    {
        // Throws on a null document, before any lookup.
        ArgumentNullException.ThrowIfNull(document);
        var stamped = RevitOpeningSubstitutionStamp.CollectStamped(document);
        // Without stamped elements (including when the stamp schema was never registered) the
        // sweep returns before reading the fence or building symbol tables, and no callback fires.
        if (stamped.Count == 0)
        {
            return;
        }

        var reTyped = new List<long>();
        // Without a MayWrite provider every element fails the fence below, so the sweep changes
        // nothing.
        var mayWrite = MayWrite?.Invoke(document) ?? (static _ => false);
        var designAuthority = DesignTypeAuthority?.Invoke(document) ?? (static _ => null);
        // One preservation context serves every transaction in this sweep; each committed change
        // enlists its captured observations into it.
        var preservation = new RevitNativePreservation(document, true);
        // Door and window symbol tables are built once per sweep and shared by all elements of
        // that category.
        var (doors, doorTypes) = ProjectSymbols(document, BuiltInCategory.OST_Doors);
        var (windows, windowTypes) = ProjectSymbols(document, BuiltInCategory.OST_Windows);
        var acted = false;
        foreach (var element in stamped)
        {
            // Fenced-off elements are skipped before their stamp is even read.
            if (!mayWrite(element.Id.Value))
            {
                continue;
            }

            try
            {
                // Anything not in the Doors category, including an element with no category, is
                // matched against the window symbols.
                var isDoor = element.Category?.BuiltInCategory == BuiltInCategory.OST_Doors;
                // OR-assignment keeps acted true once any element committed; later false results
                // cannot clear it.
                acted |= HealOne(
                    document,
                    preservation,
                    element,
                    isDoor ? doors : windows,
                    isDoor ? doorTypes : windowTypes,
                    designAuthority(element.Id.Value),
                    reTyped);
            }
            catch (Exception ex)
            {
                // The element keeps whatever state it has; the loop continues with the next one.
                _log.Warning(ex,
                    "[heal] opening identity heal failed for element {Id}; keeping as-is",
                    element.Id.Value);
            }
        }

        // Only re-types are reported here; stamp retirements write no tracked field.
        if (reTyped.Count > 0)
        {
            TrackedFieldsWritten?.Invoke(document, reTyped);
        }

        if (acted)
        {
            OnActed?.Invoke();
        }
    }

    /// True when a transaction committed — a re-type or a stamp retirement.
    private bool HealOne(
        Document document,
        RevitNativePreservation preservation,
        Element element,
        IReadOnlyList<FamilySymbolInfo> available,
        Dictionary<(string family, string type), FamilySymbol> symbolsByIdentity,
        TypeAuthority? designAuthority,
        List<long> reTyped)
    {
        // No record, a non-FamilyInstance or an instance without a symbol yields false without
        // opening any transaction.
        var record = RevitOpeningSubstitutionStamp.TryRead(element);
        if (record is null || element is not FamilyInstance instance || instance.Symbol is null)
        {
            return false;
        }

        // A symbol with no family is compared as an empty family name.
        var placedFamily = instance.Symbol.Family?.Name ?? string.Empty;
        var placedType = instance.Symbol.Name;
        // The authored identity must match a (family, type) key exactly; tuple keys compare their
        // strings ordinally, so a case difference counts as unknown.
        var authoredKnown = symbolsByIdentity.TryGetValue(
            (record.AuthoredFamily, record.AuthoredType),
            out var target);
        var capability = authoredKnown
            ? RevitFamilyParams.OperationFactsOf(target!)
            : DoorOperationToken.Unfuse(null);
        // A missing mechanism is passed to Decide as an empty string.
        var authoredMechanism = capability.Mechanism ?? string.Empty;
        // The panel count comes from an instance parameter; if the parameter is absent the count
        // is 0.
        var panelMark = instance.LookupParameter("FennoRa_DoorPanelCount");
        var placedPanels = panelMark?.AsInteger() ?? 0;
        var isDoorHost = instance.Category?.BuiltInCategory == BuiltInCategory.OST_Doors;

        // The kind is read from the LIVE door, not from the kind the stamp recorded.
        var liveKind =
            isDoorHost
                ? DoorKinds.ReadByLiveDoor(
                    RevitFamilyParams.IfcPredefinedTypeText(
                        instance.Symbol,
                        BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE_TYPE),
                    RevitFamilyParams.IfcPredefinedTypeText(
                        instance,
                        BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE),
                    record.PlacedFamily,
                    record.PlacedType)
                : string.Empty;

        // Empty when the authored symbol is not in the project or declares no door kind.
        var authoredKind = target is not null
            ? RevitFamilyParams.DeclaredDoorKindOf(target) ?? string.Empty
            : string.Empty;
        // Decide combines the stamp, the live identity, the available symbols and both capability
        // sets into a single verdict handled by the switch below.
        var verdict = OpeningIdentityHeal.Decide(
            record,
            placedFamily,
            placedType,
            available,
            authoredMechanism,
            placedPanels,
            capability.PanelCount,
            liveKind,
            authoredKind,
            designAuthority);
        switch (verdict)
        {
            // Keep writes nothing and logs nothing.
            case HealVerdict.Keep:
                return false;

            // Both mismatch verdicts only log; the stamp stays, no transaction runs, and false
            // keeps them out of acted.
            case HealVerdict.KeepKindMismatch:
                _log.Information(
                    "[heal] declining to re-type {Name} to authored " +
                    "'{Family}:{Type}': the door reads as a '{Requested}' and that " +
                    "type declares '{Authored}'. Keeping '{PlacedFamily}:{PlacedType}' " +
                    "and the substitution stamp",
                    record.SourceName,
                    record.AuthoredFamily,
                    record.AuthoredType,
                    liveKind,
                    authoredKind,
                    record.PlacedFamily,
                    record.PlacedType);
                return false;

            case HealVerdict.KeepOperationMismatch:
                _log.Information(
                    "[heal] declining to re-type {Name} to authored " +
                    "'{Family}:{Type}': the DSL asks for a '{Requested}' door and that " +
                    "type declares '{Authored}'. Keeping '{PlacedFamily}:{PlacedType}' " +
                    "and the substitution stamp",
                    record.SourceName,
                    record.AuthoredFamily,
                    record.AuthoredType,
                    record.RequestedOperation,
                    authoredMechanism,
                    record.PlacedFamily,
                    record.PlacedType);
                return false;

            case HealVerdict.Heal:
                // A false result (authored symbol not found, write refused or commit failed)
                // leaves the id out of reTyped.
                if (!ReType(
                        document,
                        preservation,
                        instance,
                        record,
                        symbolsByIdentity,
                        placedPanels))
                {
                    return false;
                }

                // This id is what TrackedFieldsWritten later reports.
                reTyped.Add(instance.Id.Value);
                return true;

            // All four retire verdicts share one path: the element's type is left alone and only
            // the stamp is removed.
            case HealVerdict.RetireHumanEdited:
            case HealVerdict.RetireInvalid:
            case HealVerdict.RetireHealed:
            case HealVerdict.RetireUnauthored:
                _log.Information(
                    "[heal] retiring substitution stamp on {Name} ({Verdict}); element untouched",
                    record.SourceName,
                    verdict);
                // If the retirement does not commit, no clean report is sent.
                if (!RetireStamp(document, preservation, instance, record.SourceName))
                {
                    return false;
                }

                // The identity intent is reported clean only after the stamp removal committed.
                _inapplicableIntents?.ReportClean(record.SourceName, "family_type_identity");
                return true;

            default:
                // A verdict value without a case lands here; Sweep's catch logs it as a failed
                // heal for that element.
                throw new UnreachableException($"[heal] no handling for verdict {verdict}");
        }
    }

    private bool ReType(
        Document document,
        RevitNativePreservation preservation,
        FamilyInstance instance,
        OpeningSubstitutionRecord record,
        Dictionary<(string family, string type), FamilySymbol> symbolsByIdentity,
        int requestedPanelCount)
    {
        // Decide may return Heal without the authored pair being in the table; this guard then
        // returns false with nothing written.
        if (!symbolsByIdentity.TryGetValue(
                (record.AuthoredFamily, record.AuthoredType),
                out var target))
        {
            return false;
        }

        // The re-type transaction and the later stamp retirement use the same operation and source
        // name.
        var name = FennoRaTransactionName.For(
            TransactionOp.HealOpeningIdentity,
            "Heal Opening Identity",
            record.SourceName);
        // Both callbacks map to a bool: the body's own result passes through unchanged, and a
        // refusal logs and yields false, so any false reaches the rollback warning below.
        if (!preservation.Execute(
                name,
                () =>
                {
                    // The type field and the host are captured before the transaction starts, so
                    // the observations hold the pre-change state.
                    var sourceObservation = preservation.Capture(
                        instance,
                        [ElementField.Type]);
                    // Only hosted instances get a host observation.
                    RevitNativePreservation.Observation? typeObservation = instance.Host is { } sourceHost
                        ? preservation.CaptureHost(
                            sourceHost,
                            instance.Id.Value)
                        : null;

                    using var transaction = RevitDocumentWriteGuard.NewTransaction(document, name);
                    transaction.Start();
                    var options = transaction.GetFailureHandlingOptions();
                    // The failure preprocessor is installed before any change, and failures are
                    // cleared on rollback.
                    options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures());
                    options.SetClearAfterRollback(true);
                    transaction.SetFailureHandlingOptions(options);

                    // The target symbol is activated before the instance switches to it.
                    RevitNativePreservation.Activate(target);
                    instance.ChangeTypeId(target.Id);
                    // Refresh the placed-type tag to the symbol the element now carries.
                    RevitPlacedTypeStamp.Mark(instance, instance.Symbol, string.Empty);
                    // On a non-committed status the observations are not enlisted.
                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        return false;
                    }

                    // Observations are enlisted only after a successful commit.
                    preservation.Enlist(sourceObservation);
                    if (typeObservation is not null)
                    {
                        preservation.Enlist(typeObservation);
                    }

                    return true;
                },
                landed => landed,
                reason =>
                {
                    _log.Warning(
                        "[heal] re-type of {Name} was refused: {Reason}",
                        record.SourceName,
                        reason);
                    return false;
                }))
        {
            // Covers refusals as well as a failed commit; the element keeps its substitute type
            // and the stamp.
            _log.Warning(
                "[heal] re-type of {Name} to '{Family}:{Type}' rolled back; " +
                "keeping substitute",
                record.SourceName,
                record.AuthoredFamily,
                record.AuthoredType);
            return false;
        }

        // The stamp still marks the element as substituted even though it now reads as
        // authored; clearing it lets every check agree the door is intentionally this type.
        RetireStamp(document, preservation, instance, record.SourceName);

        // The log names both identities, taking the old one from the stamp record rather than from
        // the live element.
        _log.Information(
            "[heal] re-typed {Name} to authored '{Family}:{Type}' (was '{PlacedFamily}:{PlacedType}')",
            record.SourceName,
            record.AuthoredFamily,
            record.AuthoredType,
            record.PlacedFamily,
            record.PlacedType);
        // Reports the same clean key as the retire path, followed by the per-element Healed
        // notice.
        _inapplicableIntents?.ReportClean(record.SourceName, "family_type_identity");
        Healed?.Invoke(record.SourceName);
        // Door capability findings use the symbol the instance now carries and the panel count
        // read before the re-type.
        if (instance.Category?.BuiltInCategory == BuiltInCategory.OST_Doors)
        {
            OpeningSubstitutionFindings.ReportDoorCapabilities(
                _inapplicableIntents,
                record.SourceName,
                record.RequestedOperation,
                requestedPanelCount,
                RevitFamilyParams.ToSymbolInfo(instance.Symbol),
                record.AuthoredFamily);
        }

        return true;
    }

    /// Clears the substitution stamp from one element through its own guard.
    private bool RetireStamp(
        Document document,
        RevitNativePreservation preservation,
        FamilyInstance instance,
        string sourceName)
    {
        // Each element gets its own transaction, named after its source name.
        var name = FennoRaTransactionName.For(
            TransactionOp.HealOpeningIdentity,
            "Heal Opening Identity",
            sourceName);
        return preservation.Execute(
            name,
            () =>
            {
                // The metadata observation covers only the substitution schema on this one element
                // and is taken before removal.
                var observation = preservation.CaptureMetadataObservation(
                    [instance],
                    new HashSet<Guid> { RevitOpeningSubstitutionStamp.SchemaGuid });

                using var transaction = RevitDocumentWriteGuard.NewTransaction(document, name);
                transaction.Start();
                RevitOpeningSubstitutionStamp.Remove(instance);
                // If the commit fails, the observation is discarded and false is returned.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    return false;
                }

                preservation.Enlist(observation);
                return true;
            },
            landed => landed,
            reason =>
            {
                _log.Warning(
                    "[heal] retiring the substitution stamp on {Name} was refused: {Reason}",
                    sourceName,
                    reason);
                return false;
            });
    }

    /// <summary>
    /// Builds both views of one category's symbols. Symbols without a family are left out, and for
    /// a repeated (family, type) pair only the first symbol is kept, so the list and the dictionary
    /// hold the same identities.
    /// </summary>
    private static (IReadOnlyList<FamilySymbolInfo> Available,
        Dictionary<(string family, string type), FamilySymbol> ByIdentity) ProjectSymbols(
            Document document,
            BuiltInCategory category)
    {
        var symbolsByIdentity = new Dictionary<(string family, string type), FamilySymbol>();
        var available = new List<FamilySymbolInfo>();
        foreach (var symbol in new FilteredElementCollector(document)
                     .OfClass(typeof(FamilySymbol))
                     .OfCategory(category)
                     .Cast<FamilySymbol>()
                     .Where(static s => s.Family is not null))
        {
            // TryAdd fails on a duplicate pair, which also keeps the duplicate out of the list.
            if (symbolsByIdentity.TryAdd((symbol.Family.Name, symbol.Name), symbol))
            {
                available.Add(new FamilySymbolInfo(symbol.Name, symbol.Family.Name));
            }
        }

        return (available, symbolsByIdentity);
    }
}
