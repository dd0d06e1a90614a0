using System.IO;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Shared primitives the per-category creators build on: level, view, grid
/// and type caches, default-type fallback, structural section resolution and
/// minting, and a captured failure reporter so rollbacks are diagnosable.
/// </summary>
internal static class RevitCreatorSupport
{
    private static List<Level>? _levels;
    private static List<LevelCandidate>? _candidates;
    /// <summary>
    /// The document the two caches above were read from — a cache is valid
    /// only for the document handed in. Switching projects inside one live
    /// session kept the previous document's levels and answered a new
    /// document's loops with handles the new document had not issued.
    /// Both caches clear with the level set together.
    /// </summary>
    private static Document? _levelDocument;
    private static List<WallType>? _wallTypes;
    private static Document? _wallTypeDocument;
    /// <summary>
    /// The document's plan views — the host of every sketch the toposolid
    /// creator draws — collected once per document while a pass is in flight.
    /// </summary>
    private static IReadOnlyList<ViewPlan>? _planViews;
    /// <summary>
    /// The ids of the collected plan views, so <see cref="ObservePlanChanges"/>
    /// can tell when one of them is deleted.
    /// </summary>
    private static HashSet<long>? _planViewIds;
    private static Dictionary<long, ViewPlan>? _firstPlanByLevel;
    private static Document? _planViewDocument;
    private static (double Min, double Max)? _levelElevationRange;
    private static Dictionary<string, Grid>? _gridsByName;
    private static Document? _gridDocument;
    private static HostTypesByName? _hostTypes;
    private static List<FamilySymbol>? _symbols;
    private static Document? _symbolDocument;
    private static ILookup<string, FamilySymbol>? _symbolsByFamilyName;
    private static Document? _materialDocument;
    private static Dictionary<string, Material>? _materials;

    /// <summary>
    /// The short-curve cutoff, duplicated from <see cref="ElementAxis"/>'s
    /// internal — the shim cannot reach that constant, and the two must agree.
    /// </summary>
    internal const double ShortCurveToleranceFeet = 0.0025602645572916664;
    /// <summary>The document the filter above was last checked against.</summary>
    private static Document? _toleranceCheckedDocument;
    /// <summary>
    /// The railing bindings of the document last read, or null until the next read.
    /// </summary>
    private static RevitRailingTypes? _railingTypes;
    private static Document? _railingTypeDocument;
    private static Document? _refusedRailingCopyDocument;
    private static IReadOnlyList<FamilySymbol>? _sectionSymbols;
    /// <summary>
    /// The document the stock-section attempts below were made for. Stock
    /// sections are per document and one Revit session can apply to several projects.
    /// </summary>
    private static Document? _stockSectionDocument;
    /// <summary>
    /// Copy names refused once are matched with case ignored.
    /// </summary>
    private static readonly HashSet<string> RefusedRailingCopies = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<BuiltInCategory, StructuralSectionCatalog> SectionCatalogs = [];
    /// <summary>
    /// Every stock candidate named for the document being mutated, including ones
    /// that were absent or could not load. Repeating those attempts turns one
    /// decision into dozens of failed Revit loads and leaves the complete
    /// batch-apply transaction open while the failures dialog waits for a click.
    /// </summary>
    private static readonly HashSet<(BuiltInCategory Category, string FamilyName)> StockSectionAttempts = [];

    internal static RevitAddin.Core.WarningCaptureBuffer Warnings { get; } = new();
    internal static RevitAddin.Core.OpeningApplyOutcomeBuffer OpeningOutcomes { get; } =
        new(RevitAddin.Core.OpeningApplyOutcomeBuffer.TraceEnabledFromEnvironment);
    internal static RevitAddin.Core.StepRollbackJournal Rollbacks { get; } = new();

    /// <summary>
    /// Meters to feet through Revit's own unit conversion. 1 m gives about 3.2808 ft.
    /// </summary>
    internal static double Feet(double meters) =>
        UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);

    /// <summary>
    /// Feet to meters by the exact factor, e.g. 10 ft gives 3.048 m.
    /// </summary>
    internal static double Meters(double feet) => feet * RevitLengthUnits.MetersPerFoot;

    /// <summary>
    /// The writable height-above-level parameter of a floor or toposolid, or
    /// null when the element has none or it is read-only.
    /// </summary>
    internal static Parameter? SettableHeightAboveLevel(Element element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Toposolids carry their own height parameter. Every other element is asked for the floor
        // one.
        var parameter = element.get_Parameter(element is Toposolid
            ? BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM
            : BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
        return parameter is null || parameter.IsReadOnly ? null : parameter;
    }

    /// <summary>
    /// Each counter rises once per real collector scan, so a cache hit leaves it unchanged.
    /// </summary>
    internal static long LevelCollectionCount { get; private set; }
    internal static long GridCollectionCount { get; private set; }
    internal static long PlanViewCollectionCount { get; private set; }

    internal static void InvalidatePlanViews()
    {
        _planViews = null;
        _planViewIds = null;
        _firstPlanByLevel = null;
        _planViewDocument = null;
    }

    /// <summary>
    /// Retires the collected plan views when a pass's changes prove the list
    /// stale: a view added, or one of the collected views deleted.
    /// </summary>
    internal static void ObservePlanChanges(Document document, IReadOnlyCollection<long> added, IReadOnlyCollection<long> deleted)
    {
        // Changes in a document other than the one the views were read from leave the cache alone.
        if (_planViewDocument != document) { return; }
        // Without a recorded id set, any deletion at all retires the list.
        var viewDeleted = deleted.Any(id => _planViewIds is null || _planViewIds.Contains(id));
        // Added ids are resolved now, so an added element counts only if it is a plan view at
        // observation time.
        var viewAdded = added.Any(id => document.GetElement(new ElementId(id)) is ViewPlan);
        if (viewDeleted || viewAdded) { InvalidatePlanViews(); }
    }

    /// <summary>
    /// Picks the Level the elevation (or the story reference) resolves to;
    /// null when the Level set offers none.
    /// </summary>
    internal static Level? ResolveNearestLevel(Document doc, double elevationMeters, LevelRef story = default)
    {
        var levels = LevelsOf(doc);
        var index = LevelResolution.PickIndex(LevelCandidatesOf(doc), Feet(elevationMeters), story);
        // The picked index is a position in the candidate list, which lines up with the levels
        // list. A negative index means no level was picked.
        return index >= 0 ? levels[index] : null;
    }

    /// <summary>
    /// The document's levels as shim-free candidates, computed once per cache
    /// generation; the cache dies with the document read.
    /// </summary>
    internal static IReadOnlyList<LevelCandidate> LevelCandidatesOf(Document doc)
    {
        var levels = LevelsOf(doc);
        // LevelsOf runs first because a re-read clears _candidates. The candidate list is then
        // rebuilt from that same list in the same order, which keeps candidate indices valid for
        // the levels list.
        return _candidates ??= [.. levels.Select(CandidateOf)];
    }

    /// <summary>A Level as a candidate, its Revit handle and identity stamp resolved here.</summary>
    internal static LevelCandidate CandidateOf(Level level)
    {
        var id = level.Id.Value;
        var uid = FennoRaLevelIdentity.Read(level)?.Uid ?? string.Empty;
        return new LevelCandidate(level.Name, RevitLevelElevation.ProjectFeet(level), id, uid, RevitMonitoredElements.IsMonitoring(level));
    }

    /// <summary>
    /// The document's levels, collected once and kept until the document
    /// changes or the levels are invalidated.
    /// </summary>
    internal static IReadOnlyList<Level> LevelsOf(Document doc)
    {
        // A different document, or an invalidated list, forces a re-read. The candidates and
        // elevation range derived from the old list are dropped with it.
        if (_levels is null || _levelDocument != doc)
        {
            _levels = [.. new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()];
            _levelDocument = doc;
            _candidates = null;
            _levelElevationRange = null;
            LevelCollectionCount++;
        }
        return _levels;
    }

    /// <summary>
    /// A level handle as the long identity the core works in; "no level" — the
    /// Revit invalid id — is <c>null</c>, the same absence the core models.
    /// </summary>
    internal static long? LevelIdOrNull(ElementId? levelId) =>
        levelId is null || levelId == ElementId.InvalidElementId ? null : levelId.Value;

    internal static void InvalidateLevels()
    {
        _levels = null;
        _candidates = null;
        _levelElevationRange = null;
    }

    /// <summary>
    /// Resets every per-document cache at the start of a forward-apply pass.
    /// Levels are only re-read on demand, but WallTypes were collected once per
    /// pass for the whole de-duplicated wall operation list: a type created
    /// mid-batch stayed in the stale list and the next missed-cache wall
    /// creation re-added it with <c>Document.Create.NewWallType</c> and ran
    /// into Revit's "type with that name already exists".
    /// </summary>
    internal static void BeginPass()
    {
        // Unlike InvalidateLevels, the level document is cleared too, so the next LevelsOf always
        // re-reads.
        RevitRoomCircuitCache.Reset();
        RevitRoofGlazing.Reset();
        InvalidateMaterials();
        _levels = null;
        _candidates = null;
        _levelDocument = null;
        _levelElevationRange = null;
        _wallTypes = null;
        _wallTypeDocument = null;
        _hostTypes = null;
        InvalidateRailingTypes();
        InvalidateFamilySymbols();
        InvalidateStructuralSections();
        RevitInstanceSizeDriver.Reset();
        _planViews = null;
        _planViewIds = null;
        _firstPlanByLevel = null;
        _planViewDocument = null;
        _gridsByName = null;
        _gridDocument = null;
    }

    /// <summary>
    /// Drops the cached types so the next resolve re-reads this document. Type creation
    /// (minting) adds to the document; any resolution after an un-refreshed cached list
    /// could miss the just-minted peer.
    /// </summary>
    internal static void InvalidateTypes()
    {
        // Only type-like caches are dropped here. Levels, grids and plan views survive a mint.
        RevitRoofGlazing.Reset();
        InvalidateMaterials();
        InvalidateWallTypes();
        InvalidateHostTypes();
        InvalidateRailingTypes();
        InvalidateFamilySymbols();
        InvalidateStructuralSections();
        RevitInstanceSizeDriver.Reset();
    }

    /// <summary>
    /// The document's railing bindings, read once per document and kept until invalidated.
    /// </summary>
    internal static RevitRailingTypes RailingTypesOf(Document document)
    {
        if (_railingTypes is null || _railingTypeDocument != document)
        {
            _railingTypes = RevitRailingTypes.Read(document);
            _railingTypeDocument = document;
            RailingTypeCollectionCount++;
        }
        return _railingTypes;
    }

    /// <summary>
    /// The document stays recorded. The null list alone forces RailingTypesOf to re-read.
    /// </summary>
    internal static void InvalidateRailingTypes() => _railingTypes = null;

    internal static ISet<string> RefusedRailingCopiesOf(Document document)
    {
        // The refused set is cleared only by a document switch. BeginPass and InvalidateTypes
        // leave it as it is.
        if (_refusedRailingCopyDocument != document)
        {
            RefusedRailingCopies.Clear();
            _refusedRailingCopyDocument = document;
        }
        return RefusedRailingCopies;
    }

    /// <summary>The elevation range of the document's levels, computed once per level read.</summary>
    internal static (double Min, double Max)? LevelElevationRangeOf(Document doc)
    {
        var levels = LevelsOf(doc);
        // Computed after LevelsOf so a re-read, which clears the range, is never answered with the
        // previous document's span.
        return _levelElevationRange ??= GridVerticalExtent.Span(levels.Select(level => RevitLevelElevation.ProjectFeet(level)).ToArray(), 0d);
    }

    /// <summary>
    /// Finds a Grid by its exact name, collecting the document's grids at most
    /// once per document between invalidations. A name several grids share is
    /// reported ambiguous and resolves to null.
    /// </summary>
    internal static Grid? GridNamed(Document doc, string tag, out bool ambiguous)
    {
        if (_gridsByName is null || _gridDocument != doc)
        {
            // Grids sharing a name collapse to one null entry. That null is how a duplicate name
            // is remembered.
            _gridsByName = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().GroupBy(grid => grid.Name, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Skip(1).Any() ? null : group.First(), StringComparer.Ordinal);
            _gridDocument = doc;
            GridCollectionCount++;
        }
        var found = _gridsByName.TryGetValue(tag, out var grid);
        // Ambiguous only when the name exists with a null entry. An unknown name and a deleted
        // grid both return null with ambiguous false.
        ambiguous = found && grid is null;
        return grid is { IsValidObject: true } ? grid : null;
    }

    /// <summary>Keeps a minted grid addressable without rescanning the document.</summary>
    internal static void RememberGrid(Document doc, Grid grid)
    {
        if (_gridsByName is not null && _gridDocument == doc)
        {
            // An entry for the same name is overwritten, including a null ambiguous one, so after
            // this the name resolves to the minted grid.
            _gridsByName[grid.Name] = grid;
        }
    }

    /// <summary>
    /// All non-template <see cref="ViewPlan"/>s in the document, collected once
    /// and shared by every plan-grouped resolution while a pass is in flight.
    /// </summary>
    internal static IReadOnlyList<ViewPlan> PlanViewsOf(Document doc)
    {
        if (_planViews is null || _planViewDocument != doc)
        {
            // The per-level index was built from the previous list, so it is dropped before the
            // views are re-read.
            _firstPlanByLevel = null;
            _planViews = [.. new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(view => !view.IsTemplate)];
            _planViewIds = [.. _planViews.Select(view => view.Id.Value)];
            _planViewDocument = doc;
            PlanViewCollectionCount++;
        }
        return _planViews;
    }

    /// <summary>
    /// The first non-template plan hosting the level, keyed once per pass off
    /// the cached views — the old per-wall scan was the throughput killer.
    /// </summary>
    internal static ViewPlan? FirstPlanForLevel(Document doc, ElementId levelId)
    {
        var views = PlanViewsOf(doc);
        // Built lazily from the current view list. For each level, the first view in collector
        // order wins, and views without a GenLevel are skipped.
        if (_firstPlanByLevel is null)
        {
            _firstPlanByLevel = new Dictionary<long, ViewPlan>();
            foreach (var view in views)
            {
                var level = view.GenLevel;
                if (level is not null && !_firstPlanByLevel.ContainsKey(level.Id.Value))
                {
                    _firstPlanByLevel[level.Id.Value] = view;
                }
            }
        }
        _firstPlanByLevel.TryGetValue(levelId.Value, out var plan);
        return plan;
    }

    /// <summary>The document's last phase; null on a document without phases.</summary>
    internal static Phase? NewestPhaseOf(Document document)
    {
        var phases = document.Phases;
        // A null or empty phase array gives null. Otherwise the highest index is taken, e.g. with
        // 3 phases, phases[2].
        return phases is null || phases.Size <= 0 ? null : phases[phases.Size - 1];
    }

    /// <summary>Whether the element stands in the phase (true on a phase-blind document).</summary>
    internal static bool StandsIn(Element element, ElementId phaseId) =>
        !element.HasPhases() || IfcExportPhase.Exports(IfcExportPhase.StatusNamed(element.GetPhaseStatus(phaseId).ToString()));

    /// <summary>Whether the view's phase parameter is the phase — "invalid" is not a phase.</summary>
    internal static bool IsViewOnPhase(View view, ElementId phaseId) =>
        phaseId != ElementId.InvalidElementId && view.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId() == phaseId;

    /// <summary>WallTypes are collected once per pass; a re-add path must
    /// <see cref="RegisterWallType"/> what it creates or stays stale.</summary>
    internal static int WallTypeCollections { get; private set; }

    internal static IReadOnlyList<WallType> WallTypesOf(Document doc)
    {
        if (_wallTypes is null || _wallTypeDocument != doc)
        {
            WallTypeCollections++;
            _wallTypes = [.. new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()];
            _wallTypeDocument = doc;
        }
        return _wallTypes;
    }

    internal static void InvalidateWallTypes() => _wallTypes = null;

    /// <summary>Keeps the cached list (and the per-pass host-type index) in sync with a
    /// wall type this pass creates, so the very next creation sees it instead of
    /// re-adding the same name.</summary>
    internal static void RegisterWallType(Document document, WallType type)
    {
        // Added only when the cached list belongs to this document. A null list is re-read later
        // anyway and will contain the type.
        if (_wallTypeDocument == document) { _wallTypes?.Add(type); }
        if (_hostTypes?.Reads(document) == true) { _hostTypes.Register(typeof(WallType), type); }
    }

    /// <summary>Host types of every concrete class, collected once per pass the same way WallTypes are.</summary>
    internal static HostTypesByName HostTypesOf(this Document doc)
    {
        if (_hostTypes is null || !_hostTypes.Reads(doc)) { _hostTypes = new(doc); }
        return _hostTypes;
    }

    internal static void InvalidateHostTypes() => _hostTypes = null;

    /// <summary>FamilySymbols are collected once per pass, like WallTypes —
    /// the per-item collector scan was the dominant ForwardApply cost on MEP and
    /// opening batches. Invalidated with the rest whenever a type is minted.</summary>
    internal static int FamilySymbolCollections { get; private set; }

    internal static IReadOnlyList<FamilySymbol> FamilySymbolsOf(Document doc)
    {
        if (_symbols is null || _symbolDocument != doc)
        {
            FamilySymbolCollections++;
            _symbolsByFamilyName = null;
            // Symbols without a Family are dropped here, so later lookups read symbol.Family.Name
            // without a null check.
            _symbols = [.. new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(symbol => symbol.Family is not null)];
            _symbolDocument = doc;
        }
        return _symbols;
    }

    internal static void InvalidateFamilySymbols() { _symbols = null; _symbolDocument = null; _symbolsByFamilyName = null; }

    internal static IEnumerable<FamilySymbol> FamilySymbolsNamed(Document doc, string familyName)
    {
        var symbols = FamilySymbolsOf(doc);
        // Built after FamilySymbolsOf, which clears the lookup on a re-read. An unknown family
        // name gives an empty sequence, not an exception.
        _symbolsByFamilyName ??= symbols.ToLookup(symbol => symbol.Family.Name, StringComparer.OrdinalIgnoreCase);
        return _symbolsByFamilyName[familyName];
    }

    /// <summary>First symbol of the category, no ordering guarantee — the
    /// pre-round-6 "whatever's there" rule, now only the no-default fallback.</summary>
    internal static FamilySymbol? FirstSymbolOfCategory(Document doc, BuiltInCategory category) =>
        FamilySymbolsOf(doc).FirstOrDefault(symbol => IsOfCategory(symbol, category));

    /// <summary>Whether a symbol's OWN category is this BuiltInCategory — the
    /// category's built-in element id as a long on both sides; a symbol with no
    /// category matches nothing (resolution goes on to the next fallback).</summary>
    private static bool IsOfCategory(Element element, BuiltInCategory category) =>
        element.Category is { Id: var categoryId } && categoryId.Value == (long)category;

    /// <summary>
    /// The round-6 resolution for STRUCTURAL FamilySymbol categories — in order:
    /// the document's default symbol of the category, then any symbol of the
    /// category, then the same two for the optional SECONDARY category. Returns
    /// null when the document has no symbol of either category;
    /// <paramref name="usedBlindFallback"/> is true exactly when an arbitrary
    /// (non-default) symbol was picked.
    /// Callers MUST route the decision through
    /// <see cref="ReportArbitraryStructuralFamily"/> so the fallback is never
    /// silent: an unset default type is a deviation from the artifact's
    /// type-authored section, not a routine resolution.
    /// </summary>
    internal static FamilySymbol? ResolveDefaultOrAnyStructuralSymbol(
        Document doc, BuiltInCategory category, out bool usedBlindFallback, BuiltInCategory? secondary = null)
    {
        // Order matters: any primary symbol beats the secondary category's default. The flag is
        // set only on the two arbitrary picks, never on a default.
        usedBlindFallback = false;
        var defaultSymbol = DefaultSymbolOfCategory(doc, category);
        if (defaultSymbol is not null) { return defaultSymbol; }
        var primaryAny = FirstSymbolOfCategory(doc, category);
        if (primaryAny is not null) { usedBlindFallback = true; return primaryAny; }
        // Without a secondary category, a primary category with no symbols gives null with the
        // flag false.
        if (secondary is not { } secondaryCategory) { return null; }
        var secondaryDefault = DefaultSymbolOfCategory(doc, secondaryCategory);
        if (secondaryDefault is not null) { return secondaryDefault; }
        var secondaryAny = FirstSymbolOfCategory(doc, secondaryCategory);
        usedBlindFallback = secondaryAny is not null;
        return secondaryAny;
    }

    /// <summary>The document's default symbol of the category's default family type, or null.</summary>
    private static FamilySymbol? DefaultSymbolOfCategory(Document doc, BuiltInCategory category) =>
        doc.GetDefaultFamilyTypeId(new ElementId(category)) is var typeId && typeId != ElementId.InvalidElementId
            && doc.GetElement(typeId) is FamilySymbol symbol
            ? symbol : null;

    /// <summary>
    /// The structural creators build the non-fatal diagnostic for a
    /// <c>usedBlindFallback</c> resolution — "no default framing type is set, so
    /// an arbitrary loaded family was placed" — the round-6 deliverable that
    /// closes the unlogged skeleton fallback.
    /// </summary>
    internal static RevitAddin.Core.InapplicableIntent ArbitraryStructuralFamilyIntent(string sourceName, string kindNoun) =>
        new(sourceName, "family_type_default", $"a default {kindNoun} type", "(placed an arbitrary loaded family)",
            $"no default {kindNoun} type is set in this document, so Lanlafen AI placed an arbitrary loaded "
            + $"{kindNoun} family — its section may not match the design. Set a default {kindNoun} type "
            + "(or load one and set it as default) and re-apply for a faithful section.",
            "low");

    /// <summary>
    /// Routes the round-6 fallback through <paramref name="sink"/> when the
    /// resolution took it, or reports the decision clean when a default type
    /// was used. A null sink is a no-op.
    /// </summary>
    internal static void ReportArbitraryStructuralFamily(RevitAddin.Core.IInapplicableIntentSink? sink, bool usedBlindFallback, string sourceName, string kindNoun)
    {
        if (sink is null) { return; }
        if (usedBlindFallback) { sink.Report(ArbitraryStructuralFamilyIntent(sourceName, kindNoun)); }
        else { sink.ReportClean(sourceName, "family_type_default"); }
    }

    /// <summary>Materials are collected once per pass, like FamilySymbols —
    /// materials are resolved per opening leaf and per roof surface, so a
    /// per-item full collector scan scaled with the batch. Keyed by
    /// <see cref="Material.Name"/> with ordinal-ignore-case; invalidated
    /// together with the rest whenever a type is minted.</summary>
    internal static int MaterialCollections { get; private set; }

    internal static void InvalidateMaterials()
    {
        _materialDocument = null;
        _materials = null;
    }

    /// <summary>Materials of the document by name, collected once per pass.</summary>
    internal static IReadOnlyDictionary<string, Material> MaterialsOf(Document doc)
    {
        // Compared by reference, so a different Document object re-reads the materials.
        if (!ReferenceEquals(doc, _materialDocument) || _materials is null)
        {
            _materialDocument = doc;
            _materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .ToDictionary(material => material.Name, StringComparer.OrdinalIgnoreCase);
            MaterialCollections++;
        }
        return _materials;
    }

    /// <summary>Keeps the per-pass cache in step with a freshly minted
    /// material, exactly as <see cref="RegisterWallType"/> does for wall
    /// types.</summary>
    internal static void RegisterMaterial(Document doc, Material material)
    {
        // Skipped when the cache is null or belongs to another document. An existing entry of the
        // same name, case ignored, is replaced.
        if (ReferenceEquals(doc, _materialDocument)) { _materials?[material.Name] = material; }
    }

    /// <summary>
    /// Resolves the structural symbol for a member: the authored family/type when
    /// one is named, a shaped section when the request names a shape, else the
    /// material's preferred symbol or the category default — each followed by a
    /// mint plan when the requested size differs from the symbol's.
    /// </summary>
    internal static FamilySymbol? ResolveStructuralSymbol(
        Document doc, BuiltInCategory category, string authoredFamily, string authoredType,
        double requestedWidthM, double requestedHeightM, ILogger log, string context,
        out bool usedBlindFallback, out bool diverged, out PendingSymbolMint? pendingMint,
        out SymbolSizeSubstitution? sizeSubstitution, BuiltInCategory? secondary = null,
        ISectionDimensions? requestedISection = null, FramingMaterial? material = null,
        double? requestedDepthM = null, bool requestedRectangle = false)
    {
        usedBlindFallback = false;
        diverged = false;
        pendingMint = null;
        sizeSubstitution = null;
        // An authored family or type name takes precedence over shape, material and category
        // default. If no scoped symbol matches, it is reported as diverged rather than falling
        // back.
        if (!string.IsNullOrWhiteSpace(authoredFamily) || !string.IsNullOrWhiteSpace(authoredType))
        {
            var scoped = ScopedStructuralSymbols(doc, category, secondary);
            var names = scoped.Select(symbol => new FamilySymbolInfo(symbol.Name, symbol.Family.Name)).ToList();
            var chosen = StructuralSymbolResolution.Resolve(authoredFamily, authoredType, names);
            if (chosen is null) { diverged = true; return null; }
            // The resolver chose from these same names, so a matching symbol exists. If names
            // repeat, the first one is taken.
            var authored = scoped.First(s => s.Name == chosen.Name && s.Family.Name == chosen.FamilyName);
            return ResolveMintPlan(authored, scoped, requestedWidthM, requestedHeightM, log, context,
                out pendingMint, out sizeSubstitution, requestedISection, requestedDepthM);
        }
        if (requestedISection is not null || requestedRectangle)
        {
            var request = new StructuralSectionRequest(requestedWidthM, requestedHeightM, requestedISection, requestedRectangle, material?.Class);
            // A requested shape with no loaded or loadable match returns null. It does not fall
            // back to the category default, and usedBlindFallback stays false.
            if (ResolveShapedSection(doc, category, request, log) is not { } shaped) { return null; }
            if (!shaped.Fits)
            {
                // Only a section that does not fit needs a mint plan. The scoped list here covers
                // the primary category only.
                return ResolveMintPlan(shaped.Symbol, ScopedStructuralSymbols(doc, category, null), requestedWidthM, requestedHeightM, log, context,
                    out pendingMint, out sizeSubstitution, requestedISection, requestedDepthM);
            }
            return shaped.Symbol;
        }
        // Without a material class there is no preferred symbol, and resolution goes straight to
        // default-or-any.
        var preferred = material?.Class is null
            ? null
            : RevitFramingMaterial.PreferredSymbol(ScopedStructuralSymbols(doc, category, secondary), material);
        var symbol = preferred ?? ResolveDefaultOrAnyStructuralSymbol(doc, category, out usedBlindFallback, secondary);
        // With no positive width, height or depth, the symbol is placed as-is with no mint plan. A
        // null depth counts as not requested.
        if (symbol?.Family is null || (requestedWidthM <= 0 && requestedHeightM <= 0 && !(requestedDepthM > 0)))
        {
            return symbol;
        }
        return ResolveMintPlan(symbol, ScopedStructuralSymbols(doc, category, secondary), requestedWidthM, requestedHeightM, log, context,
            out pendingMint, out sizeSubstitution, requestedISection, requestedDepthM);
    }

    /// <summary>The symbols of the category and of the optional secondary category.</summary>
    private static List<FamilySymbol> ScopedStructuralSymbols(Document doc, BuiltInCategory category, BuiltInCategory? secondary) =>
        [.. FamilySymbolsOf(doc).Where(symbol => IsOfCategory(symbol, category) || (secondary is { } other && IsOfCategory(symbol, other)))];

    /// <summary>
    /// Decides whether the requested size is met by the base symbol, by an
    /// already minted derivative of it, or needs a new mint; when minting is
    /// unavailable or a human-corrected type stands, the size substitution is
    /// recorded and logged instead.
    /// </summary>
    internal static FamilySymbol ResolveMintPlan(FamilySymbol baseSymbol, IReadOnlyList<FamilySymbol> scopedSymbols,
        double requestedWidthM, double requestedHeightM, ILogger log, string context,
        out PendingSymbolMint? pendingMint, out SymbolSizeSubstitution? sizeSubstitution,
        ISectionDimensions? requestedISection = null, double? requestedDepthM = null)
    {
        pendingMint = null;
        sizeSubstitution = null;
        var baseInfo = RevitFamilyParams.ToSymbolInfo(baseSymbol);
        var nameSecondM = SymbolTypeMint.SecondSuffixMeters(requestedHeightM, requestedDepthM);
        var nameThirdM = SymbolTypeMint.ThirdSuffixMeters(requestedHeightM, requestedDepthM);
        // An existing minted derivative whose name already carries the requested size is reused
        // instead of minting the same type again.
        var minted = scopedSymbols.FirstOrDefault(symbol => SymbolTypeMint.IsMintedDerivativeOf(
            new FamilySymbolInfo(symbol.Name, symbol.Family.Name), RevitMintedTypeStamp.IsMintedByFennoRa(symbol),
            baseInfo, requestedWidthM, nameSecondM, "", requestedISection, nameThirdM));
        // Maps the plan's chosen base back to the live symbol, since the plan speaks only in
        // names.
        var symbolsByName = new Dictionary<(string Family, string Type), FamilySymbol>
        {
            [(baseInfo.FamilyName, baseInfo.Name)] = baseSymbol,
        };
        // The minted derivative, when present, is listed ahead of the base.
        var candidates = new List<OpeningSymbolInfo>(2);
        if (minted is not null)
        {
            var mintedInfo = RevitFamilyParams.ToSymbolInfo(minted);
            symbolsByName[(mintedInfo.FamilyName, mintedInfo.Name)] = minted;
            candidates.Add(mintedInfo);
        }
        candidates.Add(baseInfo);
        var plan = SymbolMintDecision.Decide(requestedWidthM, requestedHeightM, candidates, true, "", requestedISection,
            RevitProjectUnitsReader.MintsInInches(baseSymbol.Document), requestedDepthM);
        // No plan means the base is kept, with no mint and no substitution.
        if (plan is null) { return baseSymbol; }
        var source = symbolsByName[(plan.Base.FamilyName, plan.Base.Name)];
        // Minting is unavailable when an I-section is asked for but the base has none, or when the
        // minter refuses the planned writes. Either case turns into a substitution.
        var mintUnavailable = plan.Action == SymbolAction.Mint
            && ((requestedISection is not null && plan.Base.ISection is null) || !RevitSymbolMinter.MintAllowed(source, plan.Writes));
        if (mintUnavailable)
        {
            plan = new SymbolPlan(SymbolAction.Substitute, plan.Base, plan.Base.Name, [], null);
        }
        if (plan.Action == SymbolAction.Mint)
        {
            pendingMint = new PendingSymbolMint(source, plan, requestedWidthM, requestedHeightM, requestedISection, requestedDepthM);
        }
        else if (plan.Action == SymbolAction.Substitute && (requestedWidthM > 0 || requestedHeightM > 0 || requestedDepthM > 0))
        {
            sizeSubstitution = new SymbolSizeSubstitution(plan.Base.FamilyName, plan.Base.Name, plan.Base.WidthMeters, plan.Base.HeightMeters,
                requestedWidthM, requestedHeightM,
                mintUnavailable ? SymbolSizeSubstitutionCause.MintUnavailable : SymbolSizeSubstitutionCause.HumanCorrected,
                requestedISection, plan.Base.ISection, plan.Base.DepthMeters, requestedDepthM);
            var reason = mintUnavailable
                ? "the candidate's dimension parameters are missing or read-only (e.g. a type-catalog section) — minting is unavailable"
                : "the candidate's own name already claims the requested size while its real dimensions do not match it — a type Lanlafen AI minted, then a human corrected in Revit; the human's edit stands";
            // Depth with no height marks a plan-sized member, described as width by depth rather
            // than width by height.
            var planMember = requestedDepthM is not null && requestedHeightM <= 0;
            var actualSection = planMember
                ? DimensionText.MeasuredPlan(plan.Base.WidthMeters, plan.Base.DepthMeters)
                : DimensionText.WithDepth(DimensionText.Measured(plan.Base.WidthMeters, plan.Base.HeightMeters),
                    requestedDepthM is null ? default(double?) : plan.Base.DepthMeters ?? 0);
            var authoredSection = planMember
                ? DimensionText.AuthoredPlan(requestedWidthM, requestedDepthM.GetValueOrDefault())
                : DimensionText.WithDepth(DimensionText.Authored(requestedWidthM, requestedHeightM), requestedDepthM);
            log.Debug("forward apply: {Context} picked '{Family} : {Type}' at {ActualSection}, not the authored {RequestedSection} ({Reason})",
                context, plan.Base.FamilyName, plan.Base.Name, actualSection, authoredSection, reason);
        }
        return source;
    }

    /// <summary>Mints the pending type, falling back to its source when minting
    /// yields nothing or throws; the symbol cache is dropped either way.</summary>
    internal static FamilySymbol ExecuteMint(Document doc, PendingSymbolMint pending, ILogger log, string context)
    {
        try
        {
            return RevitSymbolMinter.TryMint(doc, pending.Source, pending.Plan, log, context) ?? pending.Source;
        }
        catch (Exception thrown)
        {
            log.Warning(thrown, "[mint] {Context} minting '{Name}' threw ({ExceptionType}); falling back to '{Family} : {Base}' unchanged",
                context, pending.Plan.MintedName, thrown.GetType().Name, pending.Source.Family.Name, pending.Source.Name);
            return pending.Source;
        }
        finally
        {
            // Runs on success, fallback and throw alike. A successful mint adds a symbol the
            // cached list lacks.
            InvalidateFamilySymbols();
        }
    }

    private static void InvalidateStructuralSections()
    {
        _sectionSymbols = null;
        SectionCatalogs.Clear();
        _stockSectionDocument = null;
        StockSectionAttempts.Clear();
    }

    /// <summary>The section catalog of the category, rebuilt whenever the symbol list is re-read.</summary>
    private static StructuralSectionCatalog StructuralSectionsOf(Document doc, BuiltInCategory category)
    {
        var symbols = FamilySymbolsOf(doc);
        // Catalogs are tied to one list instance. A re-read list is a new instance, so every
        // category catalog is rebuilt.
        if (!ReferenceEquals(_sectionSymbols, symbols))
        {
            SectionCatalogs.Clear();
            _sectionSymbols = symbols;
        }
        if (!SectionCatalogs.TryGetValue(category, out var catalog))
        {
            catalog = new StructuralSectionCatalog(symbols.Where(symbol => IsOfCategory(symbol, category)));
            SectionCatalogs.Add(category, catalog);
        }
        return catalog;
    }

    /// <summary>
    /// Picks a loaded section meeting the requested shape; for columns and
    /// framing it tries loading a matching stock section once before giving up.
    /// </summary>
    private static (FamilySymbol Symbol, bool Fits)? ResolveShapedSection(Document doc, BuiltInCategory category, StructuralSectionRequest request, ILogger log)
    {
        if (StructuralSectionsOf(doc, category).Pick(request) is { } picked) { return picked; }
        StructuralMember? member = category switch
        {
            BuiltInCategory.OST_StructuralColumns => StructuralMember.Column,
            BuiltInCategory.OST_StructuralFraming => StructuralMember.Beam,
            _ => null,
        };
        return member is { } stockMember && TryLoadMatchingStockSection(doc, category, request, stockMember, log)
            ? StructuralSectionsOf(doc, category).Pick(request)
            : null;
    }

    private static bool TryLoadMatchingStockSection(Document doc, BuiltInCategory category, StructuralSectionRequest request, StructuralMember member, ILogger log)
    {
        // Attempts are per document. Switching documents forgets which stock families were already
        // tried.
        if (_stockSectionDocument != doc)
        {
            _stockSectionDocument = doc;
            StockSectionAttempts.Clear();
        }
        foreach (var seed in StockStructuralSection.Seeds(request, member, RevitProjectUnitsReader.MintsInInches(doc)))
        {
            // The attempt is recorded before loading, so a family that was missing, already
            // present or rejected is never tried again for this document. The first successful
            // load ends the search.
            if (StockSectionAttempts.Add((category, seed.FamilyName)) && LoadStockSection(doc, category, request, seed, log))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Loads the stock family from Revit's installed content library, accepting
    /// it only when its native section can meet the request. A family already in
    /// the document or missing from the library is not loaded.
    /// </summary>
    private static bool LoadStockSection(Document doc, BuiltInCategory category, StructuralSectionRequest request, StockStructuralSection seed, ILogger log)
    {
        // Stock content is looked up under the shared application-data folder for this Revit
        // version, e.g. version 2025 gives Autodesk/RVT 2025/Libraries.
        var libraryRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", "RVT " + doc.Application.VersionNumber, "Libraries");
        var familyPath = Path.Combine(libraryRoot, seed.RelativePath);
        // A missing file or a family already in the document returns false. The attempt still
        // counts, so it is not repeated.
        if (!File.Exists(familyPath)
            || FamilySymbolsOf(doc).Any(symbol => string.Equals(symbol.Family.Name, seed.FamilyName, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        var family = new LibraryFamily(libraryRoot, familyPath, seed.FamilyName, Category.GetCategory(doc, category).Name,
            [new LibraryFamilyType(seed.TypeName, null, null, null)], true, true);
        var loader = new RevitLibraryFamilyLoader(
            () => doc,
            () => new RevitDialogCancelGuard(App.CurrentUiApp ?? new Autodesk.Revit.UI.UIApplication(doc.Application), log, "[family-libraries] load"),
            log,
            () => null,
            loaded => new StructuralSectionCatalog(loaded.GetFamilySymbolIds().Select(id => doc.GetElement(id)).OfType<FamilySymbol>()).Pick(request).HasValue
                ? null
                : "its native section could not meet the requested shape and dimensions");
        return loader.Load([new LibraryFamilyLoad(family, [seed.TypeName], false)]).Loaded.Count > 0;
    }

    /// <summary>
    /// Executes a pending mint, if any, reports the section substitution and
    /// analysis findings, and activates the symbol that will be placed.
    /// </summary>
    internal static FamilySymbol MintAndActivate(Document doc, FamilySymbol resolvedSymbol, PendingSymbolMint? pendingMint, in StructuralSizeReport sizeReport, ILogger log, string context)
    {
        var effective = resolvedSymbol;
        OpeningSymbolInfo? beforeParameters = null;
        double requestedOverallWidth = 0, requestedOverallHeight = 0;
        double? requestedPlanDepth = null;
        if (pendingMint is { } pending)
        {
            requestedOverallWidth = pending.RequestedWidthMeters;
            requestedOverallHeight = pending.RequestedHeightMeters;
            requestedPlanDepth = pending.RequestedDepthMeters;
            effective = ExecuteMint(doc, pending, log, context);
            // Same id as resolved means the mint fell back to its source. The plan's base
            // parameters are then passed so the findings describe the unchanged section.
            if (effective.Id != resolvedSymbol.Id) { log.Debug("forward apply: {Context} minted a new type '{Type}' sized to the authored cross-section", context, effective.Name); }
            else { beforeParameters = pending.Plan.Base; }
        }
        // When the section is to be verified after placement, these findings are left to that
        // check instead of being reported here.
        if (!sizeReport.VerifySectionAfterPlacement)
        {
            StructuralSubstitutionFindings.Report(sizeReport.Sink, StructuralSubstitutionFindings.AfterPlacement(
                sizeReport.DecidedAtResolve,
                beforeParameters, requestedOverallWidth, requestedOverallHeight,
                pendingMint?.RequestedISection, requestedPlanDepth), sizeReport.SourceName, sizeReport.KindNoun);
        }
        StructuralSubstitutionFindings.ReportAnalysis(
            sizeReport.Sink, sizeReport.SourceName,
            RevitMintedTypeStamp.IsMintedByFennoRa(effective) && SymbolTypeMint.HasISection(effective.Name));
        // An inactive symbol cannot be placed; activate it first.
        if (!effective.IsActive) { RevitNativePreservation.Activate(effective); }
        return effective;
    }

    /// <summary>Resolves the wall foundation type: the authored family/type when
    /// one is named (<paramref name="diverged"/> when none matches), otherwise the
    /// first type as a blind fallback; null when the document has none.</summary>
    internal static WallFoundationType? ResolveWallFoundationType(Document doc, string authoredFamily, string authoredType, out bool usedBlindFallback, out bool diverged)
    {
        usedBlindFallback = false; diverged = false;
        var foundationTypes = new FilteredElementCollector(doc).OfClass(typeof(WallFoundationType)).Cast<WallFoundationType>().ToList();
        if (foundationTypes.Count == 0) { return null; }
        if (!string.IsNullOrWhiteSpace(authoredFamily) || !string.IsNullOrWhiteSpace(authoredType))
        {
            var names = foundationTypes.Select(t => new FamilySymbolInfo(t.Name, t.FamilyName)).ToList();
            var chosen = StructuralSymbolResolution.Resolve(authoredFamily, authoredType, names);
            if (chosen is null) { diverged = true; return null; }
            // Name and family identify the resolver's choice.
            return foundationTypes.First(t => t.Name == chosen.Name && t.FamilyName == chosen.FamilyName);
        }
        // With nothing authored, the first foundation type in collector order is taken and flagged
        // as a blind pick.
        usedBlindFallback = true; return foundationTypes[0];
    }


    /// <summary>Converts a boundary ring (meters) into feet points, the units
    /// every Revit sketch operation consumes.</summary>
    internal static PointXY[] ToFeetPoints(IReadOnlyList<PointXY> boundaryMeters)
    {
        var points = new PointXY[boundaryMeters.Count];
        for (int i = 0; i < boundaryMeters.Count; i++)
        {
            points[i] = new PointXY(Feet(boundaryMeters[i].X), Feet(boundaryMeters[i].Y));
        }
        return points;
    }

    /// <summary>Builds a closed-loop <see cref="CurveLoop"/> from the boundary ring,
    /// cleaning it first with <see cref="FloorBoundary.BuildRing"/> so the host
    /// sketch is drawable: exact duplicates and near-duplicates closer than
    /// <paramref name="shortCurveToleranceFeet"/> would otherwise fail the whole
    /// floor create.
    /// </summary>
    internal static CurveLoop? BuildCleanedLoop(IReadOnlyList<PointXY> boundaryMeters, double levelElevationFeet,
        double shortCurveToleranceFeet, out bool collapsedNearDuplicate)
    {
        collapsedNearDuplicate = false;
        var ring = FloorBoundary.BuildRing(boundaryMeters, levelElevationFeet, shortCurveToleranceFeet);
        // A ring the cleanup cannot make drawable yields no loop, and the near-duplicate flag
        // stays false.
        if (ring is null) { return null; }
        collapsedNearDuplicate = ring.CollapsedNearDuplicate;
        var loop = new CurveLoop();
        var vertices = ring.Vertices;
        for (int i = 0; i < vertices.Count; i++)
        {
            var a = vertices[i];
            // The modulo closes the ring: with 4 vertices the edges are 0-1, 1-2, 2-3 and 3-0.
            var b = vertices[(i + 1) % vertices.Count];
            loop.Append(Line.CreateBound(new XYZ(a.XFeet, a.YFeet, a.ZFeet), new XYZ(b.XFeet, b.YFeet, b.ZFeet)));
        }
        return loop;
    }

    /// <summary>
    /// The in-model attention when a created floor dropped a near-duplicate
    /// boundary vertex to stay drawable.
    /// </summary>
    internal static void ReportRingCleanup(RevitAddin.Core.IInapplicableIntentSink? sink, string sourceName, string element)
    {
        sink?.Report(new(sourceName, "geometry",
            $"{element} boundary",
            "near-duplicate vertex dropped",
            "a boundary edge shorter than Revit's ShortCurveTolerance was removed so the ring is drawable (see #588)",
            "low"));
    }

    /// <summary>
    /// Pins the out-of-tree filter to the host's own tolerance: ours is correct only
    /// while it is at least as strict as the host, and a host value above the shipped
    /// constant leaves curves between the two to pass our pre-checks yet fail in
    /// Revit. Checked where the document is already in hand, once per document.
    /// </summary>
    internal static void VerifyShortCurveTolerance(Document doc)
    {
        // Checked once per document. The result is only logged; the filter constant itself never
        // changes.
        if (_toleranceCheckedDocument == doc) { return; }
        _toleranceCheckedDocument = doc;
        var host = doc.Application.ShortCurveTolerance;
        if (host > ShortCurveToleranceFeet)
        {
            Log.Warning("short-curve filter is SHORTER than this Revit enforces: host={Host:R} ft, filter={Ours:R} ft. "
                + "Curves between the two pass our checks and Revit then refuses them — raise "
                + "ElementAxis.ShortCurveToleranceFeet to the host value", host, ShortCurveToleranceFeet);
        }
        else
        {
            Log.Debug("short-curve filter {Ours:R} ft covers this Revit's {Host:R} ft", ShortCurveToleranceFeet, host);
        }
    }

    /// <summary>
    /// Realizes the shared element axis in this document. A circular arc lowers to
    /// Revit's three-point arc; an elliptical arc lowers to Revit's exact
    /// elliptical bound arc.
    /// </summary>
    internal static Curve ToRevitCurve(this in ElementAxis axis)
    {
        var start = new XYZ(axis.StartFeet.X, axis.StartFeet.Y, axis.StartFeet.Z);
        var end = new XYZ(axis.EndFeet.X, axis.EndFeet.Y, axis.EndFeet.Z);
        // An elliptical arc is tested first, so an axis carrying both an ellipse and an arc point
        // becomes the ellipse.
        if (axis.EllipseFeet is { } ellipse)
        {
            return Ellipse.CreateCurve(ToXYZ(ellipse.CenterFeet), ellipse.RadiusXFeet, ellipse.RadiusYFeet,
                ToXYZ(ellipse.XDirection), ToXYZ(ellipse.YDirection), ellipse.StartParameter, ellipse.EndParameter);
        }

        return axis.PointOnArcFeet is { } point
            ? Arc.Create(start, end, new XYZ(point.X, point.Y, point.Z))
            : Line.CreateBound(start, end);
    }

    /// <summary>Converts a live Revit curve back to the core axis — a line bound
    /// by its endpoints, an arc by its endpoints and midpoint, a bound ellipse
    /// by its endpoints and ellipse.</summary>
    internal static ElementAxis? ToElementAxis(this Curve curve)
    {
        switch (curve)
        {
            case Line line:
                return new ElementAxis(ToPointXYZ(line.GetEndPoint(0)), ToPointXYZ(line.GetEndPoint(1)), null);
            case Arc arc:
                // Parameter 0.5, normalized, is the arc's midpoint, the third point needed to
                // rebuild it.
                return ElementAxis.ThroughPoint(ToPointXYZ(arc.GetEndPoint(0)), ToPointXYZ(arc.GetEndPoint(1)), ToPointXYZ(arc.Evaluate(0.5, true)));
            case Ellipse ellipse when ellipse.IsBound:
                return new ElementAxis(ToPointXYZ(ellipse.GetEndPoint(0)), ToPointXYZ(ellipse.GetEndPoint(1)),
                    new HostEllipse(ToPointXYZ(ellipse.Center), ellipse.RadiusX, ellipse.RadiusY,
                        ToPointXYZ(ellipse.XDirection), ToPointXYZ(ellipse.YDirection),
                        ellipse.GetEndParameter(0), ellipse.GetEndParameter(1)));
            // Unbound ellipses and any other curve kind, such as splines, have no axis form and
            // give null.
            default:
                return null;
        }
    }

    private static XYZ ToXYZ(PointXYZ point) => new(point.X, point.Y, point.Z);

    internal static PointXYZ ToPointXYZ(this XYZ point) => new(point.X, point.Y, point.Z);

    /// <summary>
    /// Builds the closed curve loop for an elevation wall: per profile point,
    /// <c>start + along·(profile.X) + Z·(profile.Y + baseOffset)</c>. Null when
    /// the profile is degenerate — fewer than 3 points, a zero-length axis, or
    /// an edge shorter than <see cref="ShortCurveToleranceFeet"/>.
    /// </summary>
    internal static IList<Curve>? BuildElevationProfileLoop(IReadOnlyList<PointXY> profile, XYZ start, XYZ end, double baseOffsetMeters)
    {
        if (profile is null || profile.Count < 3) { return null; }
        var axis = end - start;
        // A start and end closer than 1e-9 ft give no direction to lay the profile along.
        if (axis.GetLength() <= 1e-9) { return null; }
        axis = axis.Normalize();
        // Profile X runs along the axis and Y runs up from the base offset. For example, point (2,
        // 3) m with a 0.5 m offset lands 6.56 ft along and 11.48 ft above start.
        var basePoint = start + XYZ.BasisZ * Feet(baseOffsetMeters);
        var points = new List<XYZ>(profile.Count);
        foreach (var point in profile)
        {
            points.Add(basePoint + axis * Feet(point.X) + XYZ.BasisZ * Feet(point.Y));
        }
        var curves = new List<Curve>(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Count];
            // One edge at or under the tolerance rejects the whole loop, including the closing
            // edge from the last point to the first.
            if (a.DistanceTo(b) <= ShortCurveToleranceFeet) { return null; }
            curves.Add(Line.CreateBound(a, b));
        }
        return curves;
    }

    /// <summary>Creates a wall from a profile loop on its base level. The optional
    /// <c>exteriorNormal</c> sets which side of the profile is the exterior.</summary>
    internal static Wall CreateProfiledWall(Document doc, IList<Curve> profileLoop, IReadOnlyList<PointXY> profile, ElementId wallTypeId, ElementId baseLevelId, double baseOffsetMeters, XYZ? exteriorNormal = null)
    {
        var wall = exteriorNormal is null
            ? Wall.Create(doc, profileLoop, wallTypeId, baseLevelId, false)
            : Wall.Create(doc, profileLoop, wallTypeId, baseLevelId, false, exteriorNormal);
        // A wall constrained to a top level ignores the profile's height: unconstrain it and set the profile's span.
        var topConstraint = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
        // The height is set only after the top level is released, and only when the profile has a
        // vertical span.
        if (topConstraint is not null && !topConstraint.IsReadOnly && topConstraint.AsElementId() != ElementId.InvalidElementId)
        {
            topConstraint.Set(ElementId.InvalidElementId);
            var presentedHeight = WallVerticalPlan.ProfileSpanMeters(profile);
            if (presentedHeight is { } height)
            {
                var unconnectedHeight = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                if (unconnectedHeight is not null && !unconnectedHeight.IsReadOnly) { unconnectedHeight.Set(Feet(height)); }
            }
        }
        var baseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
        if (baseOffset is not null && !baseOffset.IsReadOnly)
        {
            baseOffset.Set(Feet(baseOffsetMeters));
        }
        // Regenerated so the parameter changes above are reflected before the caller reads the
        // wall.
        doc.Regenerate();
        return wall;
    }

    /// <summary>The last captured Revit failure/rejection — surfaced when a
    /// batch transaction fails and the batch rolls back, since warnings and
    /// the ApplicationException message are otherwise lost with the rollback.</summary>
    internal static CapturedFailure? LastFailure { get; private set; }

    /// <summary>
    /// Records the transaction's failure messages of the given severity as the
    /// last captured failure.
    /// </summary>
    internal static void Capture(FailuresAccessor failuresAccessor, FailureSeverity severity = FailureSeverity.Error)
    {
        // Overwrites the previous failure, so only the most recent capture is ever described.
        LastFailure = new CapturedFailure(
            failuresAccessor.GetTransactionName(),
            [.. failuresAccessor.GetFailureMessages(severity).Select(failure => failure.GetDescriptionText())]);
    }

    /// <summary>
    /// Describes a transaction that rolled back, preferring Revit's own
    /// failure/rejection reason: the transaction name always appears (so the
    /// engine can tell which step died), and the Revit reason — when one was
    /// captured — says WHY, otherwise Revit's status string is the best signal.
    /// </summary>
    internal static string DescribeRollback(Transaction tx, TransactionStatus status) =>
        RevitAddin.Core.RollbackReason.Describe(tx.GetName(), status.ToString(), LastFailure?.TransactionName, LastFailure?.Reasons ?? System.Array.Empty<string>());

    internal static int RailingTypeCollectionCount { get; private set; }

    internal sealed record CapturedFailure(string TransactionName, IReadOnlyList<string> Reasons);

    /// <summary>A structural mint decided at resolve time and executed at placement.</summary>
    internal readonly record struct PendingSymbolMint(
        FamilySymbol Source, SymbolPlan Plan, double RequestedWidthMeters, double RequestedHeightMeters,
        ISectionDimensions? RequestedISection = null, double? RequestedDepthMeters = null);

    /// <summary>Where and how the section findings of one placement are reported.</summary>
    internal readonly record struct StructuralSizeReport(
        IInapplicableIntentSink? Sink, string SourceName, string KindNoun,
        SymbolSizeSubstitution? DecidedAtResolve, bool VerifySectionAfterPlacement = false);

    /// <summary>
    /// Marks failing ids with no element behind them, so they can be left out of the rollback
    /// journal.
    /// </summary>
    private const string MissingElement = "<missing>";

    /// <summary>Feeds the transaction's warnings to the capture, with lazy
    /// access to their text, failing elements, source names and unique ids.</summary>
    internal static void CaptureWarnings(FailuresAccessor failuresAccessor, RevitAddin.Core.WarningCaptureTransaction capture)
    {
        capture.BeginCallback();
        foreach (var failure in failuresAccessor.GetFailureMessages())
        {
            // Only warnings are observed here. Errors go through the preprocessor's own loop.
            if (failure.GetSeverity() != FailureSeverity.Warning) { continue; }
            var failureId = failure.GetFailureDefinitionId().Guid;
            // The text, failing ids, source names and unique ids are passed as callbacks, so the
            // capture reads them only when it needs them.
            capture.Observe(failureId, RevitWarningIntentRules.ByFailureId.ContainsKey(failureId), failure.GetDescriptionText,
                () => failure.GetFailingElementIds().Select(id => id.Value).ToList(),
                id => failuresAccessor.GetDocument().GetElement(new ElementId(id)) is { } element ? RevitElementIdentityStamp.ReadSourceName(element) : null,
                id => failuresAccessor.GetDocument().GetElement(new ElementId(id))?.UniqueId);
        }
    }

    /// <summary>Turns an exception thrown during an apply into a failed result.</summary>
    internal static UpdateResult FailedBy(Exception thrown) =>
        new(UpdateOutcome.Failed, HeldFields.None, thrown.Message, null, null,
            IsRevitsRefusal(thrown));

    /// <summary>Revit's OWN refusal — the tagged exception Revit throws — as
    /// opposed to an exception of our making.</summary>
    internal static bool IsRevitsRefusal(Exception thrown) => thrown is Autodesk.Revit.Exceptions.ApplicationException;

    /// <summary>
    /// The picks of one category's loaded sections, ordered by family and type
    /// name and memoized per request.
    /// </summary>
    private sealed class StructuralSectionCatalog
    {
        private readonly Dictionary<StructuralSectionCandidate, FamilySymbol> _types;
        private readonly Dictionary<StructuralSectionRequest, (FamilySymbol Symbol, bool Fits)?> _picks = new();

        public StructuralSectionCatalog(IEnumerable<FamilySymbol> symbols)
        {
            _types = symbols
                .OrderBy(symbol => symbol.Family.Name, StringComparer.Ordinal)
                .ThenBy(symbol => symbol.Name, StringComparer.Ordinal)
                .ToDictionary(symbol => new StructuralSectionCandidate(
                    RevitFamilyParams.ToSymbolInfo(symbol),
                    FramingMaterial.ClassOfRevitType(symbol.Family.StructuralMaterialType.ToString()),
                    RevitFamilyParams.IsRectangularSection(symbol)));
        }

        /// <summary>The chosen symbol and whether it fits without a resize; null when none qualifies.</summary>
        public (FamilySymbol Symbol, bool Fits)? Pick(StructuralSectionRequest request)
        {
            // A null pick is memoized too, so a request no section meets is not evaluated again
            // for this catalog.
            if (!_picks.TryGetValue(request, out var pick))
            {
                var chosen = StructuralSectionSelection.Pick(request, _types.Keys,
                    (type, writes) => RevitSymbolMinter.MintAllowed(_types[type], writes));
                pick = chosen is null
                    ? null
                    : (_types[chosen], StructuralSectionSelection.ResizeWrites(request, chosen.Symbol).Count == 0);
                _picks.Add(request, pick);
            }
            return pick;
        }
    }

    /// <summary>
    /// Failure preprocessor for apply transactions: captures and deletes
    /// warnings, resolves join errors whose every element is owned, and rolls
    /// back on any other error, remembering the unowned elements it met.
    /// </summary>
    internal sealed class SuppressApplyFailures : IFailuresPreprocessor
    {
        private readonly IReadOnlyCollection<Guid> _autoResolveIds;
        private readonly Func<long, bool> _isOwned;
        private readonly Action<ApplyFailureMessage>? _observeEveryFailure;
        private readonly bool _observeErrorsOnly;
        private WarningCaptureTransaction? _warningCapture;

        /// <param name="observeEveryFailure">A second lens for diagnostics that
        /// sees each failure without changing what the transaction does with it.</param>
        public SuppressApplyFailures(Action<ApplyFailureMessage>? observeEveryFailure = null)
            : this([], _ => false, observeEveryFailure) { }

        public IReadOnlyList<long> LastUnownedJoinElementIds { get; private set; } = [];

        private SuppressApplyFailures(IReadOnlyCollection<Guid> autoResolveIds, Func<long, bool> isOwned, Action<ApplyFailureMessage>? observeEveryFailure, bool observeErrorsOnly = false)
        {
            _autoResolveIds = autoResolveIds;
            // Ownership must be decidable for every join, so a null predicate is rejected at
            // construction.
            _isOwned = isOwned ?? throw new ArgumentNullException(nameof(isOwned));
            _observeEveryFailure = observeEveryFailure;
            _observeErrorsOnly = observeErrorsOnly;
        }

        /// <summary>
        /// A preprocessor that resolves "cannot join elements" errors whose every
        /// failing element is owned and refuses the rest.
        /// </summary>
        public static SuppressApplyFailures UnjoinOwnedJoins(Func<long, bool> isOwned, Action<ApplyFailureMessage>? observeEveryFailure = null, bool observeErrorsOnly = false) =>
            new([BuiltInFailures.JoinElementsFailures.CannotJoinElementsError.Guid], isOwned, observeEveryFailure, observeErrorsOnly);

        /// <summary>
        /// Reports the unowned elements of the last refused join; see the static overload.
        /// </summary>
        public bool ReportUnownedJoin(
            IInapplicableIntentSink sink, string sourceName, string elementKind,
            JoinBlockedOperation operation) =>
            ReportUnownedJoin(sink, LastUnownedJoinElementIds, sourceName, elementKind, operation);

        /// <summary>
        /// Emits the refusal naming the unowned elements of a join; false when
        /// there were none.
        /// </summary>
        public static bool ReportUnownedJoin(
            IInapplicableIntentSink sink, IReadOnlyList<long> unownedElementIds, string sourceName, string elementKind,
            JoinBlockedOperation operation)
        {
            // An empty list reports nothing and returns false. A null sink still returns true,
            // because the refusal did happen.
            if (unownedElementIds.Count == 0) { return false; }
            sink?.Report(JoinFailurePolicy.UnownedJoinRefusal(sourceName, elementKind, unownedElementIds, operation));
            return true;
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            // Corruption is recorded and rolled back before any warning capture. No resolution is
            // tried for it.
            if (failuresAccessor.GetSeverity() == FailureSeverity.DocumentCorruption)
            {
                Capture(failuresAccessor, FailureSeverity.DocumentCorruption);
                return FailureProcessingResult.ProceedWithRollBack;
            }

            // Revit can call the preprocessor more than once per transaction, so warning capture
            // starts only once. The finalizer chains the transaction's existing finalizer and
            // clears the field when the transaction ends, so the next transaction opens a fresh
            // capture.
            if (_warningCapture is null)
            {
                _warningCapture = Warnings.BeginTransaction();
                var options = failuresAccessor.GetFailureHandlingOptions();
                options.SetTransactionFinalizer(new RevitWarningCaptureFinalizer(_warningCapture, options.GetTransactionFinalizer(), () => _warningCapture = null));
                failuresAccessor.SetFailureHandlingOptions(options);
            }
            CaptureWarnings(failuresAccessor, _warningCapture);
            switch (_observeEveryFailure)
            {
                case null: break;
                default:
                    foreach (var observed in failuresAccessor.GetFailureMessages())
                    {
                        // With errors-only observation, warnings still go to the capture above;
                        // they just skip this diagnostic lens.
                        if (_observeErrorsOnly && observed.GetSeverity() != FailureSeverity.Error) { continue; }
                        var severity = observed.GetSeverity();
                        // Warnings and auto-resolvable failures are described through the warning
                        // buffer's wording. Every other failure keeps Revit's raw text.
                        var say = severity is FailureSeverity.Warning
                            || _autoResolveIds.Contains(observed.GetFailureDefinitionId().Guid)
                            ? Warnings.Description(observed.GetFailureDefinitionId().Guid, observed.GetDescriptionText)
                            : observed.GetDescriptionText();
                        _observeEveryFailure(new(severity.ToString(), say,
                            [.. observed.GetFailingElementIds().Select(id => id.Value)]));
                    }
                    break;
            }
            // Warnings are deleted only after they have been captured and observed. After this
            // point their text and failing elements are no longer reachable.
            failuresAccessor.DeleteAllWarnings();
            // Warnings alone never stop a transaction. Once they are deleted, anything below Error
            // severity commits.
            if (failuresAccessor.GetSeverity() != FailureSeverity.Error) { return FailureProcessingResult.Continue; }

            var foreignRefusal = false;
            var resolvedAny = false;
            var unownedIds = new HashSet<long>();
            // Every error either resolves or sets the refusal flag. One refused error rolls back
            // the whole transaction, even when other joins in it were resolved. Commit happens
            // only when every error was resolved.
            foreach (var failure in failuresAccessor.GetFailureMessages(FailureSeverity.Error))
            {
                var failureId = failure.GetFailureDefinitionId().Guid;
                // A join error is resolved only when every failing element is owned.
                var owned = _autoResolveIds.Contains(failureId)
                    ? JoinFailurePolicy.Decide(failureId, _autoResolveIds,
                        [.. failure.GetFailingElementIds().Select(elementId => elementId.Value)],
                        _isOwned)
                    : new JoinFailureDecision(false, []);
                // A join error whose elements are all owned is still refused when Revit offers no
                // resolution for it.
                if (owned.Resolve && failure.HasResolutions())
                {
                    Log.Debug("forward apply: resolving \"{Reason}\" in transaction {Transaction} with Revit's \"{Resolution}\" — every element at the join is Lanlafen AI's ({ElementIds})",
                        Warnings.Description(failureId, failure.GetDescriptionText), failuresAccessor.GetTransactionName(),
                        failure.GetDefaultResolutionCaption(), string.Join(", ", failure.GetFailingElementIds().Select(id => DescribeJoined(failuresAccessor.GetDocument(), id))));
                    _warningCapture.Resolve(failureId, failure.GetDescriptionText,
                        [.. failure.GetFailingElementIds().Select(id => id.Value)],
                        id => failuresAccessor.GetDocument().GetElement(new ElementId(id)) is { } element ? RevitElementIdentityStamp.ReadSourceName(element) : null,
                        id => failuresAccessor.GetDocument().GetElement(new ElementId(id))?.UniqueId);
                    failuresAccessor.ResolveFailure(failure);
                    resolvedAny = true;
                    continue;
                }
                foreignRefusal = true;
                unownedIds.UnionWith(owned.UnownedElementIds);
                var failureDescription = failure.GetDescriptionText();
                var failingIds = failure.GetFailingElementIds().Select(elementId =>
                {
                    var element = failuresAccessor.GetDocument().GetElement(elementId);
                    return element is null ? MissingElement : RevitElementIdentityStamp.ReadSourceName(element) ?? element.Name;
                }).ToList();
                // Elements already gone from the document are left out of the journal entry. They
                // stay in the log line below as the missing marker.
                Rollbacks.Record(failureDescription, failingIds.Where(static name => name != MissingElement), failureId);
                Log.Warning(
                    "forward apply: Revit ERROR forces rollback of transaction {Transaction}: {Reason} (id={FailureId}; failing elements: {FailingIds}; source names: {SourceNames}; resolvable: {Resolvable})",
                    failuresAccessor.GetTransactionName(), failureDescription,
                    failureId,
                    string.Join(",", failure.GetFailingElementIds().Select(elementId => elementId.Value)),
                    string.Join(",", failingIds), failure.HasResolutions());
            }
            if (foreignRefusal)
            {
                // Sorted so the refusal names the same elements in the same order, whatever order
                // the failures came in.
                LastUnownedJoinElementIds = [.. unownedIds.Order()];
                Capture(failuresAccessor, FailureSeverity.Error);
                return FailureProcessingResult.ProceedWithRollBack;
            }
            // Reached only when nothing was refused, so a commit or a plain rollback never reports
            // unowned elements from an earlier transaction.
            LastUnownedJoinElementIds = [];
            if (resolvedAny) { return FailureProcessingResult.ProceedWithCommit; }
            // Reached only when the loop saw no error message, even though the overall severity
            // said Error.
            Capture(failuresAccessor, FailureSeverity.Error);
            return FailureProcessingResult.ProceedWithRollBack;
        }

        /// <summary>What a failing element names in a log: its concrete type,
        /// its handle, and its source name.</summary>
        private static string DescribeJoined(Document document, ElementId id)
        {
            var element = document.GetElement(id);
            if (element is null) { return $"{id.Value} (gone)"; }
            string source;
            // A stamp read that throws is shown in the log text instead, so describing a join for
            // the log cannot throw out of failure processing.
            try { source = RevitElementIdentityStamp.ReadSourceName(element) ?? "<unstamped>"; }
            catch (Exception thrown) { source = $"<unreadable:{thrown.GetType().Name}>"; }
            return $"{element.GetType().Name} {id.Value} \"{source}\"";
        }
    }
}
