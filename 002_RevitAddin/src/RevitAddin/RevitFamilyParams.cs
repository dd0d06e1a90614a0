using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure.StructuralSections;
using RevitAddin.Core;

namespace RevitAddin;

internal static partial class RevitFamilyParams
{
    /// <summary>
    /// This names the rolled-back transaction that every measuring batch opens.
    /// </summary>
    private const string MeasureOperationName = "Measure inactive family types";

    /// <summary>Plan-view bounds in meters for a type whose family is placed by
    /// footprint; null for an in-place family, for a family placed any other way, or
    /// when the type has no box of its own.</summary>
    internal static double[] PlanBoundsMeters(FamilySymbol symbol)
    {
        try
        {
            // The placement check comes first, so an in-place family or one placed some other way
            // returns null without its box being read.
            if (!IsPlacedByFootprint(symbol))
                return null;
            // A null view asks for the type's model-space box rather than one cut by a view.
            var box = symbol.get_BoundingBox(null);
            return box == null
                ? null
                : FamilyPlanBounds.FromFeet(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
        }
        catch (Exception exception)
        {
            _ = exception;
            // Any failure while reading reads as no box, the same outcome as an unsupported
            // family.
            return null;
        }
    }

    /// <summary>Measures a batch of inactive family types in ONE rolled-back edit. A type
    /// Revit cannot activate keeps <c>null</c> (a genuine miss). A type Revit refuses
    /// yields <c>allMeasured = false</c> so the caller stops instead of advancing past a
    /// type that has not been measured. A document that cannot be measured at all – an open
    /// edit, a read-only document, or a refusal of the write guard – answers the remembered
    /// readings with <c>allMeasured</c> true: the rest is owed, and measured once writes are
    /// authorized.</summary>
    internal static IReadOnlyDictionary<long, double[]> MeasureInactivePlanBounds(
        Document document, IEnumerable<long> symbolIds, int maxTypesToMeasure, out bool allMeasured)
    {
        // Both arguments are checked before the remembered store is touched.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(symbolIds);
        var remembered = RevitDocumentWriteGuard.MeasuredTypeBoxesOf(document);
        var bounds = new Dictionary<long, double[]>();
        var unknown = new List<FamilySymbol>();
        var readClock = System.Diagnostics.Stopwatch.StartNew();
        var unboxed = Unboxed(document, symbolIds);
        Serilog.Log.Debug("[family-lib] found {Count} unboxed type(s) in {Elapsed:F0} ms",
            unboxed.Count, readClock.Elapsed.TotalMilliseconds);
        foreach (var symbol in unboxed)
        {
            // A remembered reading of null still counts as measured. Such a type joins neither
            // unknown nor bounds, so it is never measured again.
            if (!remembered.TryGet(symbol.UniqueId, out var recorded))
                unknown.Add(symbol);
            else if (recorded != null)
                bounds[symbol.Id.Value] = recorded;
        }

        allMeasured = true;
        // With a budget of zero or less the document is never edited. For example, with three
        // unknown types and a budget of 0, bounds holds only remembered readings and allMeasured
        // is false. With nothing unknown, allMeasured is true.
        if (unknown.Count == 0 || maxTypesToMeasure <= 0)
        {
            allMeasured = unknown.Count == 0;
            return bounds;
        }
        // Only a live, writable model can be measured. A document already inside a
        // transaction refuses the measurement's rollback; a read-only one cannot have an
        // edit opened on it at all. Whatever is owed waits for a model that can be changed.
        if (!CanMeasure(document))
        {
            remembered.OweMeasurement();
            return bounds;
        }

        // Only the first maxTypesToMeasure unknown types are measured. The rest keep no reading,
        // so allMeasured comes out false and the caller has to ask again.
        var batch = unknown.Take(maxTypesToMeasure).ToList();
        // symbolIds must not repeat an id. A repeated id puts the same type into the batch twice,
        // and ToDictionary then throws on the duplicate UniqueId.
        var batchIds = batch.ToDictionary(symbol => symbol.UniqueId, StringComparer.Ordinal);
        remembered.Measure(batch.Select(symbol => new MeasuredTypeBoxes.TypeIdentity(
                symbol.UniqueId, symbol.Id.Value, symbol.Family.Id.Value)).ToArray(),
            trial =>
            {
                // The trial hands back identities that Measure chose from the batch, and each one
                // is turned back into its symbol by UniqueId. A trial can therefore only name
                // types from this batch.
                var trialBatch = trial.Select(type => batchIds[type.UniqueId]).ToList();
                return TryMeasure(document, trialBatch);
            });
        // Results are taken back from what Measure remembered, not from the trial's return value.
        // Only a reading that was actually stored reaches bounds.
        foreach (var symbol in batch)
            if (remembered.TryGet(symbol.UniqueId, out var found) && found != null)
                bounds[symbol.Id.Value] = found;

        // Owed: exactly the types with no reading now. A reading of null is not one – a
        // type Revit cannot activate was measured and genuinely has no box.
        allMeasured = unknown.TrueForAll(
            symbol => remembered.TryGet(symbol.UniqueId, out _));
        return bounds;
    }

    /// <summary>Boxes for every type the library has already measured, without editing
    /// the document. Nothing that only READS may call the measuring overload of
    /// <see cref="MeasureInactivePlanBounds(Document, IEnumerable{long}, int, out bool)"/>
    /// with a non-zero budget.</summary>
    internal static IReadOnlyDictionary<long, double[]> RememberedPlanBounds(
        Document document, IEnumerable<long> symbolIds)
        // Zero types to edit, so the document is never written.
        => MeasureInactivePlanBounds(document, symbolIds, 0, out _);

    /// <summary>Measures every inactive family type, however many a library holds,
    /// repeating until every one of them has a reading.</summary>
    internal static IReadOnlyDictionary<long, double[]> MeasureInactivePlanBounds(
        Document document,
        IEnumerable<long> symbolIds)
    {
        // The ids are listed once, so every pass works on the same set. Each pass re-reads the
        // remembered readings, so the final pass's bounds also include what earlier passes
        // measured.
        var pending = symbolIds.ToList();
        IReadOnlyDictionary<long, double[]> bounds;
        bool allMeasured;
        do
        {
            bounds = MeasureInactivePlanBounds(
                document, pending, int.MaxValue, out allMeasured);
        }
        while (!allMeasured);

        return bounds;
    }

    /// <summary>
    /// OfType drops ids that resolve to no element or to a non-type element. A type that is active,
    /// or that already has its own box, is never measured. Its box comes from PlanBoundsMeters
    /// directly, so it never appears in the returned dictionary.
    /// </summary>
    private static List<FamilySymbol> Unboxed(Document document, IEnumerable<long> symbolIds) =>
        symbolIds
            .Select(id => document.GetElement(new ElementId(id)))
            .OfType<FamilySymbol>()
            .Where(symbol => !symbol.IsActive
                             && IsPlacedByFootprint(symbol)
                             && PlanBoundsMeters(symbol) == null)
            .ToList();

    /// <summary>
    /// IsModifiable is true while a transaction is already open, and the measuring edit cannot be
    /// rolled back from inside one. The write guard must also show no current audit and no refusal.
    /// </summary>
    internal static bool CanMeasure(Document document) =>
        !document.IsReadOnly && !document.IsModifiable
               && RevitDocumentWriteGuard.CurrentAudit(document) == null
               && RevitDocumentWriteGuard.Refusal(RevitDocumentWriteGuard.Hold(document)) == null;

    /// <summary>Reads one trial. When Revit refuses to measure the batch together the
    /// reason is logged and the trial answers null.</summary>
    private static double[][] TryMeasure(Document document, List<FamilySymbol> batch)
    {
        // Only Revit's ApplicationException turns into a null trial. Any other exception leaves
        // this method and reaches the caller of Measure.
        try
        {
            return MeasureByRollback(document, batch);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException exception)
        {
            Serilog.Log.Warning(
                "[family-lib] Revit refused to measure {Count} inactive type(s) together: {Reason}",
                batch.Count, exception.Message);
            // Null rather than an array of nulls lets a refused batch be told apart from a batch
            // whose types really have no box.
            return null;
        }
    }

    /// <summary>Activates <paramref name="batch"/> in one rolled-back edit and reads each
    /// one's plan bounds, or null when Revit could not settle it.</summary>
    private static double[][] MeasureByRollback(Document document, List<FamilySymbol> batch)
    {
        // Activation materialises geometry that nothing persists: the edit rolls back as
        // a whole, so the model is left as it was scanned.
        using var quiet = RevitTypeMeasurementQuiet.During(document);
        var timing = System.Diagnostics.Stopwatch.StartNew();
        var activated = TimeSpan.Zero;
        var regenerated = TimeSpan.Zero;
        var read = TimeSpan.Zero;
        // The split timings are captured inside the trial and the rollback is whatever remains.
        // For example, total 120 ms with activate at 30, regenerate at 80 and read at 95 logs
        // regenerate 50, read 15 and rollback 25.
        var result = RevitDocumentWriteGuard.ReadByRolledBackTrial(
            document, FennoRaTransactionName.For(TransactionOp.Measure, MeasureOperationName),
            () =>
            {
                // A type that fails to activate does not stop the batch. Its PlanBoundsMeters
                // stays null while the others are still read.
                foreach (var symbol in batch)
                    TryActivate(symbol);
                activated = timing.Elapsed;
                // A constraint still asserting must fail HERE, inside this read.
                document.Regenerate();
                regenerated = timing.Elapsed;
                // Bounds are read only after Regenerate, because activated geometry has no box
                // until the model has regenerated.
                var measured = batch.Select(PlanBoundsMeters).ToArray();
                read = timing.Elapsed;
                return measured;
            });
        Serilog.Log.Debug(
            "[family-lib] measured {Count} inactive type(s) in {Total:F0} ms (activate {Activate:F0}, " +
            "regenerate {Regenerate:F0}, read {Read:F0}, rollback {Rollback:F0})",
            batch.Count, timing.Elapsed.TotalMilliseconds, activated.TotalMilliseconds,
            (regenerated - activated).TotalMilliseconds, (read - regenerated).TotalMilliseconds,
            (timing.Elapsed - read).TotalMilliseconds);
        return result;
    }

    /// <summary>A type Revit cannot activate is logged and stays unmeasured.</summary>
    private static void TryActivate(FamilySymbol symbol)
    {
        try
        {
            symbol.Activate();
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException exception)
        {
            Serilog.Log.Warning(
                "[family-lib] type {Type} ({Id}) could not be activated to measure; its box stays unknown: {Reason}",
                symbol.Name, symbol.Id.Value, exception.Message);
        }
    }

    /// <summary>Only a loadable family placed on a level or on a work plane is placed by
    /// footprint; an in-place family never is.</summary>
    private static bool IsPlacedByFootprint(FamilySymbol symbol) =>
        symbol.Family is { IsInPlace: false } family
        && family.FamilyPlacementType is FamilyPlacementType.OneLevelBased
            or FamilyPlacementType.WorkPlaneBased;

    public static IReadOnlyDictionary<string, object> ForSymbol(
        FamilySymbol symbol, double[] measuredPlanBounds = null)
    {
        var result = new Dictionary<string, object>();

        // A dimension no type carries is left out rather than guessed.
        if (FirstPositive(symbol, SymbolDimension.Width) is { } width)
            result["width"] = width;
        if (FirstPositive(symbol, SymbolDimension.Height) is { } height)
            result["height"] = height;
        if (FirstPositive(symbol, SymbolDimension.Depth) is { } depth)
            result["depth"] = depth;
        // Both ids are read only as the element's own parameters. The second answers only when the
        // first has no usable Double value.
        if ((ExactMeters(OwnParameter(symbol, (BuiltInParameter)(-1001320)))
             ?? ExactMeters(OwnParameter(symbol, (BuiltInParameter)(-1154647)))) is { } offset)
            result["default_elevation"] = offset;
        // The type's own box wins over measuredPlanBounds. The measured one fills in only when the
        // type has none.
        if ((PlanBoundsMeters(symbol) ?? measuredPlanBounds) is { } box)
            result["plan_bounds"] = box;

        var operation = OperationFactsOf(symbol);
        // A mechanism this package does not model is left out, while a panel count is still
        // reported on its own.
        if (DoorPanelOperations.NamesAMechanism(operation.Mechanism))
            result["operation"] = operation.Mechanism;
        if (operation.PanelCount is { } panels)
            result["panel_count"] = panels;

        // Only a door that DECLARES its IFC role carries a kind.
        if (DeclaredDoorKindOf(symbol) is { } doorKind)
            result["kind"] = doorKind;

        // The section keys appear together, and only for I-sections.
        if (ISectionOf(symbol) is { } iSection)
        {
            result["profile_kind"] = "i_shape";
            result["web_thickness"] = iSection.WebThicknessMeters;
            result["flange_thickness"] = iSection.FlangeThicknessMeters;
            result["web_fillet"] = iSection.WebFilletMeters;
        }

        return result;
    }

    public static OpeningSymbolInfo ToSymbolInfo(FamilySymbol symbol)
    {
        // The casts match what ForSymbol stores: width, height and depth as double, operation as
        // string, panel_count as int.
        var values = ForSymbol(symbol);
        return new OpeningSymbolInfo(
            symbol.Name,
            symbol.Family.Name,
            values.TryGetValue("width", out var width) ? (double)width : null,
            values.TryGetValue("height", out var height) ? (double)height : null,
            RevitMintedTypeStamp.IsMintedByFennoRa(symbol),
            values.TryGetValue("operation", out var operation) ? (string)operation : string.Empty,
            ISectionOf(symbol),
            values.TryGetValue("panel_count", out var panelCount) ? (int?)panelCount : null,
            HostOf(symbol.Family) ?? string.Empty,
            values.TryGetValue("kind", out var declaredKind) ? (string)declaredKind : string.Empty,
            values.TryGetValue("depth", out var declaredDepth) ? (double?)declaredDepth : null);
    }

    /// <summary>Where a loaded family composes into – on Revit’s own classification
    /// (<see cref="FamilyPlacementType"/>, the family category and its hosting behaviour),
    /// not on name matching.</summary>
    public static string HostOf(Family family) => FamilyLibraryMapping.HostFor(
        SafePlacementType(family), family.FamilyCategory?.Name,
        SafeHostingBehavior(family));

    private static string SafePlacementType(Family family)
    {
        try { return family.FamilyPlacementType.ToString(); }
        catch (Exception exception)
        {
            _ = exception;
            return string.Empty;
        }
    }

    /// <summary>The family’s hosting behaviour as its enum name, never the localised
    /// label; null when the family carries no integer value for it.</summary>
    private static string SafeHostingBehavior(Family family)
    {
        try
        {
            // An integer outside the enum's defined values turns into its number as text, not into
            // a name.
            return family.get_Parameter((BuiltInParameter)(-1012843)) is
                       { StorageType: StorageType.Integer, HasValue: true } parameter
                ? ((FamilyHostingBehavior)parameter.AsInteger()).ToString()
                : null;
        }
        catch (Exception exception)
        {
            _ = exception;
            return null;
        }
    }

    /// <summary>Measured on the symbol; dimensions Revit computes live on instances,
    /// measured through <see cref="OpeningDimensionMeters"/> instead.</summary>
    public static LiveSymbol ToLiveSymbol(FamilySymbol symbol)
    {
        // The constructor flag needs both width and height writable. Depth writability is reported
        // separately.
        var info = ToSymbolInfo(symbol);
        return new LiveSymbol(
            info.Name,
            info.FamilyName,
            info.WidthMeters,
            info.HeightMeters,
            info.ISection,
            info.MintedByFennoRa,
            IsSymbolDimensionWritable(symbol, SymbolDimension.Width)
            && IsSymbolDimensionWritable(symbol, SymbolDimension.Height),
            FramingMaterial.ClassOfRevitType(symbol.Family.StructuralMaterialType.ToString()))
        {
            DepthMeters = info.DepthMeters,
            WidthWritable = IsSymbolDimensionWritable(symbol, SymbolDimension.Width),
            DepthWritable = IsSymbolDimensionWritable(symbol, SymbolDimension.Depth),
            IsRectangularSection = IsRectangularSection(symbol),
            IsCircularSection = IsCircularSection(symbol)
        };
    }

    /// <summary>The web and flange dimensions of an I-shaped section type, in meters.
    /// Only a parallel-flange or wide-flange I section reports one; null for everything
    /// else.</summary>
    internal static ISectionDimensions ISectionOf(FamilySymbol symbol)
    {
        try
        {
            // Any throw while reading the section, or a section of any other shape, gives null.
            if (!symbol.CanHaveStructuralSection() ||
                symbol.GetStructuralSection() is not (StructuralSectionIParallelFlange or StructuralSectionIWideFlange))
                return null;
            return ISectionDimensions.FromMeasurements(
                FirstPositive(symbol, SymbolDimension.Width),
                FirstPositive(symbol, SymbolDimension.Height),
                FirstPositive(symbol, SymbolDimension.ISectionWebThickness),
                FirstPositive(symbol, SymbolDimension.ISectionFlangeThickness),
                LengthMeters(symbol, (BuiltInParameter)(-1005528)));
        }
        catch (Exception exception)
        {
            _ = exception;
            return null;
        }
    }

    /// <summary>Whether the structural section has a rectangular cross-section shape.</summary>
    internal static bool IsRectangularSection(FamilySymbol symbol)
    {
        try
        {
            // Only the three listed shape values count. Any other value, and a read that throws,
            // gives false.
            return symbol.Family.StructuralSectionShape switch
            {
                (StructuralSectionShape)2
                    or (StructuralSectionShape)12
                    or (StructuralSectionShape)31 => true,
                _ => false,
            };
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return false;
        }
    }

    /// <summary>Whether the structural section has a circular cross-section shape.</summary>
    internal static bool IsCircularSection(FamilySymbol symbol)
    {
        try
        {
            return symbol.Family.StructuralSectionShape switch
            {
                (StructuralSectionShape)5
                    or (StructuralSectionShape)13
                    or (StructuralSectionShape)35 => true,
                _ => false,
            };
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return false;
        }
    }

    /// <summary>The operation use of a door type, or empty when the type carries none. A door type
    /// that names a mechanism this package does not model reports empty and stays selectable.</summary>
    public static string OperationOf(FamilySymbol symbol)
    {
        var mechanism = OperationFactsOf(symbol).Mechanism;
        return DoorPanelOperations.NamesAMechanism(mechanism) ? mechanism : string.Empty;
    }

    /// <summary>What the type’s own operation parameter says, decomposed into the mechanism
    /// and its panel count (<see cref="DoorOperationToken"/>). A minted door type answers
    /// with the reading of the sibling that bears its authored type name instead.</summary>
    public static DoorOperationFacts OperationFactsOf(FamilySymbol symbol)
    {
        var native = ReadNativeOperation(symbol);
        // Non-door types and door types that were not minted read only their own parameter.
        if (symbol.Category?.Id.Value != (long)BuiltInCategory.OST_Doors
            || !RevitMintedTypeStamp.IsMintedByFennoRa(symbol))
            return native;

        // The sibling that bears the authored type name reads as the TYPE.
        var authoredName = RevitMintedTypeStamp.AuthoredTypeName(symbol);
        // Only same-family siblings whose name equals the authored name are considered, and a
        // minted sibling is never used. When several match, the first id Revit returns wins.
        var sibling = symbol.Family.GetFamilySymbolIds()
            .Select(id => symbol.Document.GetElement(id) as FamilySymbol)
            .FirstOrDefault(candidate => candidate is not null
                                         && candidate.Name == authoredName
                                         && !RevitMintedTypeStamp.IsMintedByFennoRa(candidate));
        // With no such sibling the catalogued reading is empty, so none of the checks below can
        // pass.
        var catalogued = sibling is null ? DoorOperationToken.Unfuse(null) : ReadNativeOperation(sibling);
        // The catalogued reading answers only when this type declares no operation of its
        // own, or declares one that does not fit the catalogued one.
        if (DoorPanelOperations.NamesAMechanism(catalogued.Mechanism) && catalogued.PanelCount is > 0
            && (string.IsNullOrEmpty(symbol.GetParameter(ParameterTypeId.DoorOperationType)?.AsString())
                || OpeningSymbolSelection.FitDoor(catalogued.Mechanism, catalogued.PanelCount.Value,
                    native.Mechanism, native.PanelCount) == OperationFit.None))
            return catalogued;
        return native;
    }

    private static DoorOperationFacts ReadNativeOperation(FamilySymbol symbol)
    {
        try
        {
            return symbol.GetParameter(ParameterTypeId.DoorOperationType) is
                       { StorageType: StorageType.String } mechanism
                ? DoorOperationToken.Unfuse(mechanism.AsString())
                : DoorOperationToken.Unfuse(null);
        }
        catch (Exception exception)
        {
            _ = exception;
            return DoorOperationToken.Unfuse(null);
        }
    }

    /// <summary>The first usable length among the dimension’s parameters, converted
    /// to meters.</summary>
    private static double? FirstPositive(Element symbol, SymbolDimension dimension) =>
        SymbolParamPlan.FirstPositiveReading(
            DimensionParameters(symbol, dimension).Select(LengthMeters));

    /// <summary>The opening’s dimension in meters: the instance’s own reading first, else
    /// its symbol’s. When <paramref name="decimals"/> is given the reading is rounded to
    /// that many decimals.</summary>
    public static double? OpeningDimensionMeters(
        FamilyInstance opening, SymbolDimension dimension, int? decimals = null)
    {
        // The instance's own positive reading wins. The symbol is asked only when the instance has
        // none, and an instance with no symbol gives null.
        var measured = FirstPositive(opening, dimension)
                       ?? (opening.Symbol is { } symbol ? FirstPositive(symbol, dimension) : null);
        // Rounding happens only when decimals is given and uses Math.Round's default
        // midpoint-to-even rule. For example, Math.Round(0.125, 2) gives 0.12.
        return measured is { } value && decimals is int places
            ? Math.Round(value, places)
            : measured;
    }

    /// <summary>
    /// A dimension is writable when any of its parameters is a non-read-only Double. The first one
    /// in DimensionParameters order is the one a write lands in.
    /// </summary>
    public static bool IsSymbolDimensionWritable(FamilySymbol symbol, SymbolDimension dimension) =>
        WritableParameter(symbol, dimension) is not null;

    public static bool IsOpeningSizeWritable(FamilyInstance opening) =>
        IsOpeningDimensionWritable(opening, SymbolDimension.Width)
        && IsOpeningDimensionWritable(opening, SymbolDimension.Height);

    /// <summary>True when the opening carries a writable parameter OR its symbol does – the
    /// same join <see cref="OpeningDimensionMeters"/> reads through, so the flag and the
    /// measurement can never disagree about where the size lives.</summary>
    private static bool IsOpeningDimensionWritable(FamilyInstance opening, SymbolDimension dimension) =>
        WritableParameter(opening, dimension) is not null
        || WritableParameter(opening.Symbol, dimension) is not null;

    /// <summary>The instance's live size: the type's reading with the width and height the
    /// placed opening shows or its symbol carries.</summary>
    public static OpeningSymbolInfo ToInstanceSymbolInfo(FamilyInstance opening) =>
        // The instance's reading of its own type – operation and panel count included.
        ToSymbolInfo(opening.Symbol) with
        {
            WidthMeters = OpeningDimensionMeters(opening, SymbolDimension.Width),
            HeightMeters = OpeningDimensionMeters(opening, SymbolDimension.Height)
        };

    /// <summary>The writable family parameters of a type in a minting category, named as the
    /// agent knows them (empty list = size-locked); null for a type of any other category.</summary>
    public static IReadOnlyList<string> WritableParamNames(FamilySymbol symbol)
    {
        // Null and an empty list mean different things. Null marks a category outside the minting
        // set, while an empty list marks a minting type with nothing writable.
        if (!Mints(symbol))
            return null;
        var names = new List<string>(2);
        if (IsSymbolDimensionWritable(symbol, SymbolDimension.Width))
            names.Add("width");
        if (IsSymbolDimensionWritable(symbol, SymbolDimension.Height))
            names.Add("height");
        // Section parameter names are offered only for I-section types, even if other types carry
        // such parameters.
        if (ISectionOf(symbol) is not null)
        {
            if (IsSymbolDimensionWritable(symbol, SymbolDimension.ISectionWebThickness))
                names.Add("web_thickness");
            if (IsSymbolDimensionWritable(symbol, SymbolDimension.ISectionFlangeThickness))
                names.Add("flange_thickness");
            if (IsSymbolDimensionWritable(symbol, SymbolDimension.ISectionWebFilletRadius))
                names.Add("web_fillet");
        }

        return names;
    }

    private static bool Mints(FamilySymbol symbol)
    {
        try
        {
            return symbol.Category is { } category
                   && OpeningAndStructuralMintingCategories.Contains(category.Id.Value);
        }
        catch (Exception exception)
        {
            _ = exception;
            return false;
        }
    }

    public static bool TrySetSymbolDimension(FamilySymbol symbol, SymbolParamWrite write) =>
        TrySetDimension(symbol, write);

    public static bool TrySetInstanceDimension(FamilyInstance instance, SymbolParamWrite write) =>
        TrySetDimension(instance, write);

    /// <summary>Writes one typed dimension; true only when Revit accepted it – so the agent's
    /// hint is compared against what was REALIZED, never echoed.</summary>
    private static bool TrySetDimension(Element element, SymbolParamWrite write)
    {
        // This must pick the same parameter that WritableParameter reports as writable, so the
        // flag and the write agree.
        var parameter = WritableParameter(element, write.Dimension);
        // With no writable Double parameter the element is left untouched and false comes back.
        // Otherwise Set must succeed and the value read back in meters must match the requested
        // one. A failed Set skips the read-back.
        if (parameter is null)
            return false;
        // The write is confirmed by reading the stored value back.
        return parameter.Set(RevitLengthUnits.ToFeet(write.ValueMeters))
               && SymbolParamPlan.MatchesWrittenValue(RevitLengthUnits.ToMeters(parameter.AsDouble()),
                   write.ValueMeters);
    }

    /// <summary>The wall/floor/ceiling/railing type measurements – keys absent where a type
    /// genuinely has none.</summary>
    public static IReadOnlyDictionary<string, object> ForSystemType(ElementType type)
    {
        var result = new Dictionary<string, object>();
        switch (type)
        {
            // A width of zero or less is left out rather than reported.
            case WallType wall:
                // WallType.Width is the geometric thickness, read directly.
                if (WallWidthFeetOrNull(wall) is { } width)
                    result["width"] = ToMeters(width);
                if (WallFunctionOrNull(wall) is { } function)
                    result["function"] = function;
                // Value-or-null, never fabricated.
                if (TypeTextOrNull(wall, (BuiltInParameter)(-1001206)) is { } fireRating)
                    result["fire_rating"] = fireRating;
                break;
            case FloorType or CeilingType:
                // Compound totals only; a total of 0 is left out.
                if (CompoundThicknessMeters(type) is > 0d and var thickness)
                    result["thickness"] = thickness;
                break;
            case RailingType railing:
                // The height is kept in feet until here and converted only when it is positive.
                if (TopRailHeightFeet(railing) is > 0d and var height)
                    result["height"] = ToMeters(height);
                break;
        }

        return result;
    }

    /// <summary>Feet to EXACT meters through Revit's unit converter.</summary>
    public static double ToMeters(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);

    /// <summary>The compound structure when the type carries one; null when the call itself
    /// throws.</summary>
    private static CompoundStructure CompoundStructureOrNull(ElementType type)
    {
        // An element type that is not a HostObjAttributes, or a call that throws, gives null.
        try { return (type as HostObjAttributes)?.GetCompoundStructure(); }
        catch (Exception exception) { _ = exception; return null; }
    }

    /// <summary>The compound total in meters – null when the call throws, the type has none,
    /// or the total is zero.</summary>
    private static double? CompoundThicknessMeters(ElementType type)
    {
        try
        {
            // GetWidth is the total of all layers in feet. A total of zero or less gives null.
            return CompoundStructureOrNull(type) is { } compound
                   && compound.GetWidth() is > 0d and var feet
                ? ToMeters(feet)
                : null;
        }
        catch (Exception exception)
        {
            _ = exception;
            return null;
        }
    }

    /// <summary>The exact ordered layer rows of the type. Reads only, so it needs no
    /// Transaction. A throwing call means no layers.</summary>
    public static IReadOnlyList<Core.Wire.LayerEntry> LayersFor(ElementType type)
    {
        try
        {
            if (CompoundStructureOrNull(type) is not { } compound)
                return [];
            var result = new List<Core.Wire.LayerEntry>();
            // Rows follow the order GetLayers returns, and each thickness is converted from feet
            // on its own.
            foreach (var layer in compound.GetLayers())
                result.Add(new Core.Wire.LayerEntry
                {
                    Function = MaterialLayerFunctionMapping.ToDslFunction((int)layer.Function),
                    ThicknessM = ToMeters(layer.Width),
                    // InvalidElementId and an unresolvable id are null.
                    Material = MaterialNameOrNull(type.Document, layer.MaterialId)
                });
            return result;
        }
        catch (Exception exception)
        {
            _ = exception;
            return [];
        }
    }

    private static double? WallWidthFeetOrNull(WallType type)
    {
        try { return type.Width is > 0d and var width ? width : null; }
        catch (Exception exception) { _ = exception; return null; }
    }

    /// <summary>The DSL function, null for a throwing value – a wall with an unknown
    /// function must stay unnamed rather than wrong.</summary>
    private static string WallFunctionOrNull(WallType type)
    {
        // The function is mapped through its integer value.
        try { return WallFunctionResolution.ToDslFunction((int)type.Function); }
        catch (Exception exception) { _ = exception; return null; }
    }

    /// <summary>The material’s name. Null for an invalid id, a non-material element, or a
    /// throwing call.</summary>
    private static string MaterialNameOrNull(Document document, ElementId materialId)
    {
        // The invalid id is rejected before any lookup in the document.
        if (materialId == ElementId.InvalidElementId)
            return null;
        try { return document.GetElement(materialId) is Material material ? material.Name : null; }
        catch (Exception exception) { _ = exception; return null; }
    }

    private static string TypeTextOrNull(ElementType type, BuiltInParameter parameter)
    {
        try
        {
            // Built-in identifiers are language-independent, so this read never depends on
            // the session's Revit language.
            var word = type.get_Parameter(parameter)?.AsString();
            // Text that is empty or only whitespace reads as absent.
            return string.IsNullOrWhiteSpace(word) ? null : word;
        }
        catch (Exception exception) { _ = exception; return null; }
    }

    /// <summary>The railing type's top rail height in feet; null when it is not positive or
    /// the read throws.</summary>
    internal static double? TopRailHeightFeet(RailingType type)
    {
        try { return type.TopRailHeight is > 0d and var height ? height : null; }
        catch (Exception exception) { _ = exception; return null; }
    }

    /// <summary>The value a family declares for the dimension – a parameter WITHOUT a usable
    /// value falls through to the next one – converted to meters for readout.</summary>
    internal static double? FirstPositiveExactMeters(Element symbol, SymbolDimension dimension) =>
        SymbolParamPlan.FirstPositiveReading(
            DimensionParameters(symbol, dimension).Select(ExactMeters));

    // Meters as RevitLengthUnits converts them. Null for an unreadable parameter.
    private static double? ExactMeters(Parameter parameter)
    {
        try
        {
            // A parameter with no value falls through to the next candidate instead of reading as
            // zero.
            return parameter is { HasValue: true, StorageType: StorageType.Double }
                ? RevitLengthUnits.ToMeters(parameter.AsDouble())
                : null;
        }
        catch (Exception exception) { _ = exception; return null; }
    }

    /// <summary>The parameter an opening size lands in – the instance's own writable one,
    /// else the symbol's.</summary>
    internal static Parameter SizeCarrier(FamilyInstance opening, SymbolDimension dimension) =>
        WritableParameter(opening, dimension) ?? WritableParameter(opening.Symbol, dimension);

    private static Parameter WritableParameter(Element symbol, SymbolDimension dimension)
    {
        foreach (var parameter in DimensionParameters(symbol, dimension))
            if (IsWritable(parameter))
                return parameter;
        return null;
    }

    private static bool IsWritable(Parameter parameter)
    {
        try
        {
            // Only Double storage counts, so a same-named integer or string parameter is never
            // written.
            return !parameter.IsReadOnly && parameter.StorageType == StorageType.Double;
        }
        catch (Exception exception)
        {
            _ = exception;
            return false;
        }
    }

    private static Parameter OwnParameter(Element element, BuiltInParameter id)
    {
        try
        {
            // A parameter that get_Parameter returns but that is not in the element's own
            // Parameters set reads as absent.
            return element.get_Parameter(id) is { } parameter && element.Parameters.Contains(parameter)
                ? parameter
                : null;
        }
        catch (Exception exception)
        {
            _ = exception;
            return null;
        }
    }

    private static double? LengthMeters(Element symbol, BuiltInParameter id)
    {
        try
        {
            return OwnParameter(symbol, id) is { HasValue: true, StorageType: StorageType.Double } parameter
                ? ToMeters(parameter.AsDouble())
                : null;
        }
        catch (Exception exception)
        {
            _ = exception;
            return null;
        }
    }

    /// <summary>The element's category id; null when it has none or the read throws.</summary>
    private static long? CategoryIdOf(Element element)
    {
        try { return element.Category?.Id.Value; }
        catch (Exception exception) { _ = exception; return null; }
    }

    /// <summary>True for a known category outside the minting set that is not a structural
    /// foundation.</summary>
    private static bool IsComponent(long? category) =>
        category is { } id
        && !OpeningAndStructuralMintingCategories.Contains(id)
        && id != (long)BuiltInCategory.OST_StructuralFoundation;

    /// <summary>The one length parameter the element carries under <paramref name="name"/>;
    /// null when none or several answer, or the read throws.</summary>
    private static Parameter NamedLengthParameter(Element element, string name)
    {
        try
        {
            var carriers = element.GetParameters(name)
                .Where(parameter => parameter.StorageType == StorageType.Double
                                    && parameter.Definition.GetDataType() == SpecTypeId.Length)
                .ToArray();
            // Two same-named length parameters are ambiguous, so neither is chosen.
            return carriers.Length == 1 ? carriers[0] : null;
        }
        catch (Exception exception) { _ = exception; return null; }
    }

    private static double? LengthMeters(Parameter parameter)
    {
        try
        {
            return parameter is { HasValue: true, StorageType: StorageType.Double }
                ? ToMeters(parameter.AsDouble())
                : null;
        }
        catch (Exception exception) { _ = exception; return null; }
    }

    /// <summary>The door kind a type DECLARES through its IFC predefined type, when this
    /// element is a door. Null for anything that is not a door.</summary>
    public static string DeclaredDoorKindOf(FamilySymbol symbol) =>
        !IsDoor(symbol)
            ? null
            : DoorKinds.FromIfcToken(
                IfcPredefinedTypeText(symbol, (BuiltInParameter)(-1019017)));

    /// <summary>The text of a string parameter off an element. Null when absent or
    /// throwing.</summary>
    public static string IfcPredefinedTypeText(Element element, BuiltInParameter parameter)
    {
        try
        {
            return element?.get_Parameter(parameter) is { StorageType: StorageType.String } text
                ? text.AsString()
                : null;
        }
        catch (Exception exception) { _ = exception; return null; }
    }

    private static bool IsDoor(Element element)
    {
        try
        {
            // A placed instance is judged by RevitCurtainGridCells.IsDoor, and anything else by
            // its category alone.
            return element is FamilyInstance instance
                ? RevitCurtainGridCells.IsDoor(instance)
                : element.Category?.Id.Value == (long)BuiltInCategory.OST_Doors;
        }
        catch (Exception exception) { _ = exception; return false; }
    }

    /// <summary>
    /// WritableParamNames answers null for any category outside this set.
    /// </summary>
    private static readonly HashSet<long> OpeningAndStructuralMintingCategories =
    [
        (long)BuiltInCategory.OST_Doors,
        (long)BuiltInCategory.OST_Windows,
        (long)BuiltInCategory.OST_StructuralColumns,
        (long)BuiltInCategory.OST_Columns,
        (long)BuiltInCategory.OST_StructuralFraming
    ];
}
