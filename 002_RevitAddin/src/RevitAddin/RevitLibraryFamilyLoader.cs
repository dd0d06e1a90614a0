/*
 * Loads a batch of library families, or catalog rows of them, into the open project inside one
 * transaction whose failures are preprocessed and cleared on rollback. Load first snapshots the
 * project's family ids and electrical standards. It then sends each request either to adding rows
 * to a same-named family already present, or to a fresh file load. For a fresh load,
 * LibraryLoadDecision rules on the result using the dialog guard's canceled count, a category
 * check and an optional refusal callback. Outcomes gather in shared loaded and failure lists. A
 * failed commit or any exception turns the batch into failures.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace RevitAddin;

/// <summary>
/// Loads approved library families into the open project in one transaction; a refused family is removed
/// again only when this load brought it in.
/// </summary>
internal sealed class RevitLibraryFamilyLoader : ILibraryFamilyLoader
{
    internal const string LogContext = "[family-libraries] load";

    /// <summary>
    /// These factories are called on each Load. _preservation is called again for each request that
    /// adds rows, so each call sees the document and services current at that time.
    /// </summary>
    private readonly Func<Document?> _document;
    private readonly Func<ILibraryLoadGuard?> _dialogGuard;
    private readonly ILogger _log;
    private readonly Func<RevitNativePreservation?> _preservation;
    /// <summary>
    /// This optional refusal is consulted only when the loaded family's category already matches
    /// the library's.
    /// </summary>
    private readonly Func<Family, string?>? _loadedFamilyRefusal;

    public RevitLibraryFamilyLoader(Func<Document?> document, Func<ILibraryLoadGuard?> dialogGuard,
        ILogger log, Func<RevitNativePreservation?> preservation,
        Func<Family, string?>? loadedFamilyRefusal = null)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _dialogGuard = dialogGuard ?? throw new ArgumentNullException(nameof(dialogGuard));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _preservation = preservation ?? throw new ArgumentNullException(nameof(preservation));
        _loadedFamilyRefusal = loadedFamilyRefusal;
    }

    /// <summary>
    /// The project's families and their type names, leaving out the types the add-in minted itself.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlySet<string>>? ProjectFamilies()
    {
        Document? doc = _document();
        // Families are grouped by name, so same-named families merge their type names into one
        // set, leaving out minted types. The result is null when no document is open.
        return doc is null
            ? null
            : new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .GroupBy(family => family.Name, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => (IReadOnlySet<string>)group.SelectMany(family => family.GetFamilySymbolIds().Select(id => doc.GetElement(id))
                            .OfType<FamilySymbol>())
                        .Where(symbol => !RevitMintedTypeStamp.IsMintedByFennoRa(symbol))
                        .Select(symbol => symbol.Name)
                        .ToHashSet(StringComparer.Ordinal),
                    StringComparer.Ordinal);
    }

    public LibraryLoadOutcome Load(IReadOnlyList<LibraryFamilyLoad> loads)
    {
        ArgumentNullException.ThrowIfNull(loads);
        Document? doc = _document();
        // With no document, every request fails with the same reason and no transaction is
        // started.
        if (doc is null) return AllFailed(loads, "no Revit project is open");

        ILibraryLoadGuard? dialogGuard;
        // A guard factory that throws and one that returns null both fail the whole batch before
        // any transaction starts.
        try { dialogGuard = _dialogGuard(); }
        catch (Exception ex)
        {
            _log.Error(ex, "{Context}: the dialog guard could not start, so no library family is loaded",
                LogContext);
            return AllFailed(loads, "Lanlafen AI could not watch for Revit's questions");
        }

        // Without a guard for Revit's dialogs, nothing is loaded.
        using ILibraryLoadGuard? watch = dialogGuard;
        // The using above disposes the guard on every exit from here on; a null guard is allowed
        // there.
        if (dialogGuard is null)
        {
            _log.Warning("{Context}: Revit's UI is not available, so no library family is loaded", LogContext);
            return AllFailed(loads, "Revit UI not available");
        }

        var loaded = new List<string>();
        var failures = new List<LibraryLoadFailure>();
        try
        {
            using Transaction transaction = RevitDocumentWriteGuard.NewTransaction(doc,
                FennoRaTransactionName.For(TransactionOp.AddElement, "Library Families", $"{loads.Count}"));
            transaction.Start();
            FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
            failureOptions.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(failureOptions);
            // The snapshot is taken once, before any load, so RemoveOwnLoad can tell families this
            // batch added from those the project already had.
            var atStart = new LoadStartFamilies(new FilteredElementCollector(doc).OfClass(typeof(Family))
                .Select(family => family.Id.Value));
            RevitNativePreservation? preservation = _preservation();
            // A family load can change the document's electrical load classifications: read them before
            // the load and permit them once it has committed.
            RevitNativePreservation.ElectricalStandards? electricalStandards =
                preservation?.ReadElectricalStandards();
            // The name lookup runs per request, so a family loaded by an earlier request in the
            // same batch sends a later request of that name to the row path.
            foreach (LibraryFamilyLoad load in loads)
                if (load.FamilyPresent || FamilyNamed(doc, load.Family.FamilyName) is not null)
                    AddRowsToTheProjectsFamily(doc, load, dialogGuard, loaded, failures);
                else
                    LoadOne(doc, load, dialogGuard, atStart, loaded, failures);
            // On rollback nothing counts as loaded: each loaded name joins the existing failures.
            // For example, 2 loaded and 1 failed gives 3 failures.
            if (transaction.Commit() != TransactionStatus.Committed)
            {
                _log.Warning("{Context}: Revit rolled the library load back", LogContext);
                return new LibraryLoadOutcome(Array.Empty<string>(),
                    failures.Concat(loaded.Select(name => new LibraryLoadFailure(name,
                        "Revit rolled the load back", null))).ToList());
            }
            // Classifications are permitted only after a commit, and only if a preservation
            // service existed when they were read.
            if (electricalStandards is not null)
                preservation!.PermitLoadClassifications(electricalStandards);
        }
        catch (Exception ex)
        {
            // Any exception discards the per-request results, and every request fails with one
            // reason, including requests that had loaded.
            _log.Error(ex, "{Context}: the library load failed", LogContext);
            return AllFailed(loads, "Revit could not load it");
        }
        finally { RevitCreatorSupport.InvalidateFamilySymbols(); }
        return new LibraryLoadOutcome(loaded, failures);
    }

    /// <summary>
    /// Returns the first family whose name equals the given name exactly, or null.
    /// </summary>
    private static Family? FamilyNamed(Document doc, string name) =>
        new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
            .FirstOrDefault(family => family.Name == name);

    /// <summary>
    /// A family of the requested name is already in the project, so the requested catalog rows are loaded
    /// into it. A row that is still missing afterwards, or a Revit dialog during the load, fails the family.
    /// </summary>
    private void AddRowsToTheProjectsFamily(Document doc, LibraryFamilyLoad load,
        ILibraryLoadGuard guard, List<string> loaded, List<LibraryLoadFailure> failures)
    {
        LibraryFamily wanted = load.Family;
        // This count is taken before the rows are loaded, so only dialogs canceled during this
        // request fail it.
        var before = guard.CanceledCount;
        Family? existing = FamilyNamed(doc, wanted.FamilyName);
        if (existing is not null)
            _preservation()?.PermitCatalogRowLoad(existing);
        foreach (string row in load.CatalogTypes)
            try { doc.LoadFamilySymbol(wanted.Path, row, KeepExistingFamily.Instance, out _); }
            catch (ApplicationException ex)
            { _log.Warning(ex, "{Context}: Revit could not load the row {Row} of {Path}", LogContext, row, wanted.Path); }
        Family? family = FamilyNamed(doc, wanted.FamilyName);
        HashSet<string> types = family is null
            ? new HashSet<string>()
            : family.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>()
                .Select(symbol => symbol.Name).ToHashSet(StringComparer.Ordinal);
        // For example, with rows A and B requested and only A present afterwards, missing is B and
        // refused is [B].
        string? missing = load.CatalogTypes.FirstOrDefault(row => !types.Contains(row));
        if (missing is null && guard.CanceledCount == before) { loaded.Add(wanted.FamilyName); return; }
        _log.Warning("{Context}: Revit did not add {Rows} of {Path} to the project's family", LogContext,
            string.Join(", ", load.CatalogTypes), wanted.Path);
        var refused = load.CatalogTypes.Where(row => !types.Contains(row)).ToArray();
        failures.Add(new LibraryLoadFailure(wanted.FamilyName,
            guard.CanceledCount != before
                ? LibraryLoadDecision.DialogFailureReason(guard.CanceledDialogId)
                : $"Revit kept the project's family '{wanted.FamilyName}' and did not add its type '{missing}' from the " +
                  $"library's type catalog; add the type in Revit (Insert, Load Family) or pick another type",
            refused.Length == 0 ? load.CatalogTypes : refused));
    }

    private void LoadOne(Document doc, LibraryFamilyLoad load,
        ILibraryLoadGuard dialogGuard, LoadStartFamilies atStart,
        List<string> loaded, List<LibraryLoadFailure> failures)
    {
        LibraryFamily wanted = load.Family;
        // A Revit dialog counts against this load only if it came during it.
        var dialogsBefore = dialogGuard.CanceledCount;
        (bool HasSymbol, Family Family)? opened = LoadFamilyFile(doc, load, failures);
        // A null result means LoadFamilyFile has already recorded the failure.
        if (opened is not { } file) return;
        // Both lambdas are passed unevaluated. The mismatch lambda runs the category check first
        // and calls _loadedFamilyRefusal only when that check returns null.
        LibraryLoadDecision decision = LibraryLoadDecision.Decide(
            wanted.FamilyName, load.CatalogTypes, file.HasSymbol, file.Family?.Name,
            wanted.TypesFromCatalog, dialogGuard.CanceledCount != dialogsBefore,
            () => FamilyNamed(doc, wanted.FamilyName) is not null,
            () => CategoryMismatch(doc, file.Family, wanted) ?? _loadedFamilyRefusal?.Invoke(file.Family),
            dialogGuard.CanceledDialogId);
        Apply(doc, wanted, file.Family, decision, atStart, loaded, failures);
    }

    private (bool, Family)? LoadFamilyFile(Document doc, LibraryFamilyLoad load, List<LibraryLoadFailure> failures)
    {
        LibraryFamily wanted = load.Family;
        try
        {
            // Catalog families load row by row; other families load the whole file, and the bool
            // LoadFamily returns becomes HasSymbol.
            return wanted.TypesFromCatalog
                ? LoadCatalogRows(doc, wanted.Path, load.CatalogTypes)
                : (doc.LoadFamily(wanted.Path, KeepExistingFamily.Instance, out Family family), family);
        }
        catch (ApplicationException ex)
        {
            _log.Warning(ex, "{Context}: Revit could not open {Path}", LogContext, wanted.Path);
            failures.Add(new LibraryLoadFailure(wanted.FamilyName, "Revit could not open the family file", null));
            return null;
        }
    }

    /// <summary>Whether the loaded family's category is the one the library selects it under, and why not.</summary>
    private string? CategoryMismatch(Document doc, Family family, LibraryFamily wanted)
    {
        Category? actual = family.FamilyCategory;
        Category? requested = CategoryNamed(doc, wanted.Category);
        // When the named category cannot be found, names are compared; otherwise category ids are
        // compared, and both give the same message.
        if (requested is null)
            _log.Debug("{Context}: '{Category}' is not a category of this Revit; comparing category names",
                LogContext, wanted.Category);
        return requested is null
            ? actual?.Name == wanted.Category ? null
                : $"its category in Revit ({actual?.Name ?? "none"}) is not the library's ({wanted.Category})"
            : actual?.Id == requested.Id ? null
                : $"its category in Revit ({actual?.Name ?? "none"}) is not the library's ({wanted.Category})";
    }

    /// <summary>The open project's category by name; null when this Revit has no such category or refuses
    /// the lookup, so the caller compares names instead.</summary>
    private static Category? CategoryNamed(Document doc, string name)
    {
        // A lookup that Revit or the collection rejects yields null instead of failing the load.
        try { return doc.Settings.Categories[name]; }
        catch (Exception ex) when (ex is ApplicationException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Every catalog row through one family's load; true with the family when every row loaded, false with
    /// what was loaded so far when Revit refused a row.
    /// </summary>
    private (bool, Family?) LoadCatalogRows(Document doc, string path, IReadOnlyList<string> rows)
    {
        Family? family = null;
        foreach (string row in rows)
            try
            {
                // The first row uses KeepExistingFamily.Instance and later rows use
                // SameFileThisLoad. A false result or a null symbol stops the loop.
                if (!doc.LoadFamilySymbol(path, row, family is null ? KeepExistingFamily.Instance : KeepExistingFamily.SameFileThisLoad, out FamilySymbol? symbol) || symbol is null)
                    return (false, family);
                family ??= symbol.Family;
            }
            catch (ApplicationException ex) when (family is not null)
            { _log.Warning(ex, "{Context}: Revit could not load the row {Row} of {Path}", LogContext, row, path); return (false, family); }
        // An empty row list gives (false, null). With rows A, B and C where B is refused, the
        // result is (false, the family from A) and C is never tried.
        return (family is not null, family);
    }

    private void Apply(Document doc, LibraryFamily wanted, Family? family, LibraryLoadDecision decision, LoadStartFamilies atStart, List<string> loaded, List<LibraryLoadFailure> failures)
    {
        if (decision.Warning is not null)
            _log.Warning("{Context}: {Path}: {Warning}", LogContext, wanted.Path, decision.Warning);
        // The family is removed before the outcome is recorded, and the recording below depends
        // only on FailureReason, not on the verdict.
        if (decision.Verdict == LibraryLoadVerdict.Refuse) RemoveOwnLoad(doc, family!, atStart);
        if (decision.FailureReason is { } reason)
            failures.Add(new LibraryLoadFailure(wanted.FamilyName, reason, null));
        else
            loaded.Add(decision.LoadedName!);
    }

    /// <summary>
    /// Only families this load newly brought in; a family the project already had is kept.
    /// </summary>
    private void RemoveOwnLoad(Document doc, Family family, LoadStartFamilies atStart)
    {
        // MayRemove decides from the start-of-load snapshot; a family it keeps is only logged.
        if (atStart.MayRemove(family.Id.Value)) doc.Delete(family.Id);
        else _log.Information("{Context}: '{Family}' was in the project before the load, so it is kept",
            LogContext, family.Name);
    }

    /// <summary>
    /// Gives one failure per request, all with the same reason and no row list.
    /// </summary>
    private static LibraryLoadOutcome AllFailed(IReadOnlyList<LibraryFamilyLoad> loads, string reason) =>
        new(Array.Empty<string>(),
            loads.Select(load => new LibraryLoadFailure(load.Family.FamilyName, reason, null)).ToList());
}
