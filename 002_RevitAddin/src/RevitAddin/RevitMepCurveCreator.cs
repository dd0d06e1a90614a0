/*
 * Places one Revit pipe, duct, cable tray or conduit from a decoded command, edits selected fields
 * of an existing run in place, and reads a run back into the values the differ compares. Create
 * resolves a level, a curve type and a system-type pick before opening a transaction. Inside it,
 * the steps run in order: place, size, cover, regenerate, join, name the system, stamp it. Each
 * refused field goes through Report, which also records it in _reported, so Create can mark every
 * other tracked field clean once it has committed. Create needs SetActiveDocument first;
 * _unstampedCreates links Create to CreateHeld, and the per-document receipts link
 * RememberGeneratedSystem to GeneratedSystemRemovalRefusal.
 */
using Autodesk.Revit.DB;
using Line = Autodesk.Revit.DB.Line;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Level = Autodesk.Revit.DB.Level;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Places a decoded MEP run command as a Revit pipe, duct, cable tray or conduit on a level of its own,
/// sizes, insulates and joins it, and reports what Revit could not do.
/// </summary>
public sealed partial class RevitMepCurveCreator
{
    /// <summary>
    /// Fields that Create marks clean through the sink after a commit, unless Report named them
    /// during that call. Example: if only "diameter" was reported, the other six are each passed to
    /// ReportClean.
    /// </summary>
    private static readonly string[] _trackedFields =
    [
        "family_type",
        "system_name",
        "diameter",
        "width",
        "height",
        "insulation_thickness",
        "lining_thickness",
    ];

    private readonly ILogger _log;
    /// <summary>
    /// Optional; every use is null-conditional, so without a sink refusals are only logged.
    /// </summary>
    private readonly IInapplicableIntentSink? _inapplicableIntents;
    /// <summary>
    /// When this is null, Create logs a deferral and returns null without touching any model.
    /// </summary>
    private Document? _activeDocument;
    /// <summary>
    /// Fields reported during the current Create or in-place write. It is cleared at the start of
    /// each, so a refusal never leaks into the next run's clean sweep.
    /// </summary>
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    /// <summary>
    /// One receipt set per document seen; entries whose document is no longer a valid object are
    /// pruned when a lookup misses the cache.
    /// </summary>
    private readonly List<DocumentReceipts> _receipts = [];
    /// <summary>
    /// The receipts last returned, checked first so repeated calls on one document skip the list
    /// search.
    /// </summary>
    private DocumentReceipts? _lastReceipts;
    /// <summary>
    /// Ids of runs whose system stamping returned false on creation; CreateHeld consumes each id
    /// once.
    /// </summary>
    private readonly HashSet<long> _unstampedCreates = [];
    /// <summary>
    /// Systems maps a generated piping system's UniqueId to the UniqueId of the pipe it was created
    /// with.
    /// </summary>
    private sealed record DocumentReceipts(Document Document, Dictionary<string, string> Systems);

    public RevitMepCurveCreator(ILogger log, IInapplicableIntentSink? inapplicableIntents = null)
    {
        // A null logger fails here rather than at the first warning.
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _inapplicableIntents = inapplicableIntents;
    }

    /// <summary>
    /// Passing null makes every later Create return null with a warning until a document is set
    /// again.
    /// </summary>
    public void SetActiveDocument(Document? document) => _activeDocument = document;

    /// <summary>Places one decoded run and returns its element id, or <c>null</c> when Revit refused it.</summary>
    /// <param name="peerMayWrite">Whether the joint's peer element may be moved to meet this end.</param>
    internal long? Create(
        CreateMepCurveCommand design,
        Func<string, long?> resolveBound,
        Func<long, bool> owns,
        Func<string, bool> peerMayWrite,
        IReadOnlySet<string>? peerSelection = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        // A missing document is a deferral, not an error: nothing is reported to the sink and null
        // is returned.
        if (_activeDocument is not {} doc)
        {
            _log.Warning(
                "forward apply: no active document; deferring {Kind} {Name}",
                design.Kind, design.SourceName);
            return null;
        }

        // The level nearest the design's elevation or name is used; with no level at all the run
        // is skipped.
        var level = RevitCreatorSupport.ResolveNearestLevel(doc, design.LevelElevationMeters, design.LevelName);
        if (level is null)
        {
            _log.Warning(
                "forward apply: no Level in document; skipping {Kind} {Name}",
                design.Kind, design.SourceName);
            return null;
        }
        // Cleared only after both early exits, so a deferred or skipped run leaves the previous
        // call's record untouched.
        _reported.Clear();
        // The command is rebased onto the chosen level's project elevation, and every later step
        // uses this rebased copy rather than design.
        var command = design.OnLevelAt(RevitLevelElevation.ProjectMeters(level));

        // A missing curve type is reported as family_type before any transaction opens, so nothing
        // is written to the document.
        var type = CurveTypeOf(doc, command);
        if (type is null)
        {
            // The gap names the host setup that is missing, for the intent record's Missing field.
            var missing = HostSetupGap.CurveType(command.Kind);
            Report(
                command, "family_type", $"a {command.Kind} type", "no run placed",
                $"The document has no {command.Kind} type"
                    + $"{(command.Curve == MepCurveKind.Duct ? $" of {command.Shape} shape" : "")}"
                    + " to place it with.",
                missing: missing);
            return null;
        }

        // A network's class and ancestry are where a document can refuse one:
        // a model with no piping system type has nothing for a new pipe to
        // join.
        MepSystemTypePick? pick = command.Curve is MepCurveKind.Pipe or MepCurveKind.Duct
            ? MepSystemTypePick.For(
                SystemTypes(doc, command.Curve).Select(candidate => candidate.Candidate).ToArray(),
                command.System,
                command.Curve)
            : null;

        // A pick that was refused outright ends the run before the transaction, so no network and
        // no run are left in the model.
        if (pick is { Action: MepSystemTypeAction.ManualRefused, Reason: {} refused })
        {
            var missing = pick.Value.Missing;
            var systemName = command.System?.Name;
            Report(
                command, "system_name",
                systemName is { Length: > 0 } ? "system " + systemName : "an unclassified system",
                "no run placed",
                refused, missing: missing);
            return null;
        }

        // The joint placer is built before the transaction but records its elbow effects only
        // after a successful commit.
        var placer = new RevitMepJoints(doc, _log, _inapplicableIntents, owns, peerMayWrite, peerSelection);

        long id;
        try
        {
            // The transaction is named for the operation, kind and source name; an early return
            // below leaves it uncommitted when it is disposed.
            using var tx = RevitDocumentWriteGuard.NewTransaction(
                doc,
                FennoRaTransactionName.For(TransactionOp.Create, command.Kind, command.SourceName));
            tx.Start();

            // The suite owns this transaction's errors; the modal dialog is
            // suppressed.
            var options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);

            // A new network is made with the run as its first member rather
            // than made and filled afterwards, so a system type Revit refuses
            // is refused whole rather than leaving a network behind.
            var systemTypeId = ElementId.InvalidElementId;
            // Cable trays and conduits get no pick, so systemTypeId stays InvalidElementId, which
            // Place does not pass for those kinds.
            if (pick is {} choice)
            {
                try
                {
                    // SystemTypeId either finds the named type or makes a new one; Revit's
                    // argument and invalid-operation refusals are reported as system_name.
                    systemTypeId = SystemTypeId(doc, command.Curve, choice);
                }
                catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException
                    or Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    Report(
                        command,
                        "system_name",
                        $"system type {choice.Name}",
                        "no run placed",
                        $"Revit refused to make the system type '{choice.Name}' ({choice.Classification}): {ex.Message}");
                    return null;
                }
            }

            // Place, Size and Insulate run before the regenerate so that the joints meet a run
            // that already has its final section and coverings.
            var run = Place(doc, command, type, systemTypeId, level.Id);
            Size(run, command);
            Insulate(doc, run, command);

            // The joins go in after the run is whole: a fitting is placed
            // against members that already exist, and a coupling is made in
            // the model rather than left for the match to find.
            doc.Regenerate();
            placer.Place(run, command, resolveBound);

            // Naming follows the joins, so the name goes onto whatever system the run belongs to
            // once it is connected.
            NameSystem(run, command);
            // The true argument selects creation mode, in which stamping is further gated by
            // ElementUpdatePlan.CreateStampsSystem.
            var systemStamped = StampSystem(doc, run, command, true);
            // A failed commit returns null without recording the id in _unstampedCreates or
            // remembering a generated system.
            if (tx.Commit() != TransactionStatus.Committed)
            {
                _log.Warning(
                    "forward apply: {Kind} {Name} not committed",
                    command.Kind, command.SourceName);
                return null;
            }

            id = run.Id.Value;
            // Remembered so that CreateHeld can later hold the system-evidence field for this run.
            if (!systemStamped)
                _unstampedCreates.Add(id);
            // Only when the design names no system is the pipe's system one Revit generated, worth
            // a receipt for a later removal check.
            if (command.System?.Name is not { Length: > 0 }
                && run is Pipe generatedPipe)
            {
                RememberGeneratedSystem(generatedPipe);
            }
        }
        catch (Exception ex)
        {
            _log.Error(
                ex, "forward apply: {Kind} creation failed for {Name}",
                command.Kind, command.SourceName);
            return null;
        }

        // Runs only after a commit, so elbow effects are recorded only for runs that exist in the
        // model.
        placer.RecordElbowEffects();
        // Every tracked field not reported in this call is reported clean for this source name.
        foreach (var field in _trackedFields.Where(field => !_reported.Contains(field)))
            _inapplicableIntents?.ReportClean(command.SourceName, field);
        return id;
    }

    // Placement is the producer's: the same point Revit reported as a run's
    // end, so the two agree bit for bit after the round trip through feet.
    private static MEPCurve Place(
        Document doc,
        CreateMepCurveCommand command,
        ElementId typeId,
        ElementId systemTypeId,
        ElementId levelId)
    {
        // Both ends are converted from meters to feet through the same helper the joint code uses.
        var start = RevitMepJoints.Feet(command.StartMeters);
        var end = RevitMepJoints.Feet(command.EndMeters);

        // Pipe and duct take a system type and put the level before the points; tray and conduit
        // take no system type and put the level last.
        return command.Curve switch
        {
            MepCurveKind.Pipe => Pipe.Create(doc, systemTypeId, typeId, levelId, start, end),
            MepCurveKind.Duct => Duct.Create(doc, systemTypeId, typeId, levelId, start, end),
            MepCurveKind.CableTray => CableTray.Create(doc, typeId, start, end, levelId),
            MepCurveKind.Conduit => Conduit.Create(doc, typeId, start, end, levelId),
            _ => throw new ArgumentOutOfRangeException(nameof(command), command.Curve, "unknown MEP curve kind"),
        };
    }

    // The producer sizes a round run with one number and any other run with two;
    // the parameters to set are the design's, by name.
    internal static (string Field, BuiltInParameter Parameter)[] SizeParameters(
        MepCurveKind curve,
        ConnectorShape shape)
    {
        // Pipes and conduits ignore the shape. A duct falls to the last two arms: Round gives one
        // diameter parameter, any other shape gives width and height.
        return curve switch
        {
            MepCurveKind.Pipe =>
            [
                ("diameter", BuiltInParameter.RBS_PIPE_DIAMETER_PARAM),
            ],
            MepCurveKind.Conduit =>
            [
                ("diameter", BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM),
            ],
            MepCurveKind.CableTray =>
            [
                ("width", BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM),
                ("height", BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM),
            ],
            _ when shape == ConnectorShape.Round =>
            [
                ("diameter", BuiltInParameter.RBS_CURVE_DIAMETER_PARAM),
            ],
            _ =>
            [
                ("width", BuiltInParameter.RBS_CURVE_WIDTH_PARAM),
                ("height", BuiltInParameter.RBS_CURVE_HEIGHT_PARAM),
            ],
        };
    }

    private void Size(MEPCurve run, CreateMepCurveCommand command)
    {
        // Fields with no value in the command are skipped, so an unsized design leaves Revit's
        // default size in place.
        foreach (var (field, parameter) in SizeParameters(command.Curve, command.Shape))
        {
            // The final arm covers "height", the only other field SizeParameters yields.
            var value = field switch
            {
                "diameter" => command.DiameterMeters,
                "width" => command.WidthMeters,
                _ => command.HeightMeters,
            };
            if (value is not {} meters)
                continue;

            var fromRevit = run.get_Parameter(parameter);
            // A missing or read-only parameter is skipped silently, with no report.
            if (fromRevit is null || fromRevit.IsReadOnly)
                continue;

            // The value is written in feet and read back, because Revit may snap it to a size from
            // the type's list.
            fromRevit.Set(RevitLengthUnits.ToFeet(meters));

            var actual = RevitLengthUnits.ToMeters(fromRevit.AsDouble());
            // The tolerance is 1e-6 m. Example: design 0.1 m snapped to 0.1016 m differs by
            // 0.0016, so the field is reported with requested "0.1 m" and actual "0.1016 m".
            if (Math.Abs(actual - meters) > 1e-6)
                Report(
                    command, field,
                    $"{meters:0.####} m", $"{actual:0.####} m",
                    "Revit sizes a run from its type's size list, which has no size the design states.",
                    actualValue: actual);
        }
    }

    // Every run is an MEPCurve, but neither pipe nor duct is a subclass of the
    // other, so the pipe case is spelled out rather than cast once.
    private bool Insulate(Document doc, MEPCurve run, CreateMepCurveCommand command)
    {
        // InsulationThicknessMeters is held in meters.
        var mm = command.InsulationThicknessMeters;
        // Only pipes and ducts can have insulation found here; other kinds always get null.
        var existing = InsulationOf(doc, run);

        // Three cases: an existing layer with no wanted thickness is deleted; an existing layer is
        // rethickened; a missing layer is created when a thickness is wanted. No layer and no
        // thickness does nothing.
        if (existing is not null && mm <= 0)
            doc.Delete(existing.Id);
        else if (existing is not null)
            existing.Thickness = RevitLengthUnits.ToFeet(mm);
        else if (mm > 0)
        {
            var feet = RevitLengthUnits.ToFeet(mm);

            // First takes the insulation type with the lowest ordinal name; trays and conduits, or
            // a document with no type, yield null.
            var created = command.Curve switch
            {
                MepCurveKind.Duct when First<DuctInsulationType>(doc) is {} duct =>
                    DuctInsulation.Create(doc, run.Id, duct.Id, feet).Id,
                MepCurveKind.Pipe when First<PipeInsulationType>(doc) is {} pipe =>
                    PipeInsulation.Create(doc, run.Id, pipe.Id, feet).Id,
                _ => (ElementId?)null,
            };

            // Missing is set only for pipes and ducts, where a type could be added; for trays and
            // conduits the kind itself cannot take insulation.
            if (created is null)
            {
                var isPassage = command.Curve is MepCurveKind.Duct or MepCurveKind.Pipe;
                Report(
                    command, "insulation_thickness",
                    $"{mm:0.####} m", "none",
                    isPassage
                        ? "The document has no insulation type."
                        : $"Revit does not insulate a {command.Kind}.",
                    missing: isPassage ? "insulation_type" : null);
            }
        }

        var lineable = command.LiningThicknessMeters;
        // LiningOf returns null for anything but a duct, so only a duct reaches the update and
        // delete branches.
        var lining = LiningOf(doc, run);

        if (lining is not null && lineable <= 0)
            doc.Delete(lining.Id);
        else if (lining is not null)
            lining.Thickness = RevitLengthUnits.ToFeet(lineable);
        else if (lineable > 0)
        {
            // The lining type is looked up before the kind is checked; a non-duct still lands in
            // the report branch.
            if (First<DuctLiningType>(doc) is {} lint && command.Curve == MepCurveKind.Duct)
            {
                DuctLining.Create(doc, run.Id, lint.Id, RevitLengthUnits.ToFeet(lineable));
            }
            else
            {
                var isDuct = command.Curve == MepCurveKind.Duct;
                Report(
                    command, "lining_thickness",
                    $"{lineable:0.####} m", "none",
                    isDuct
                        ? "The document has no duct lining type."
                        : $"Revit lines only ducts, not a {command.Kind}.",
                    missing: isDuct ? "duct_lining_type" : null);
            }
        }

        // The result does not depend on the branches above; a refusal is reported through Report,
        // not through the return value.
        return true;
    }

    /// <summary>
    /// The first covering id that resolves to an InsulationLiningBase element; null when the run
    /// has none.
    /// </summary>
    internal static InsulationLiningBase? InsulationOf(Document doc, MEPCurve run) =>
        InsulationIds(doc, run)
            .Select(doc.GetElement)
            .OfType<InsulationLiningBase>()
            .FirstOrDefault();

    internal static InsulationLiningBase? LiningOf(Document doc, MEPCurve run) =>
        LiningIds(doc, run)
            .Select(doc.GetElement)
            .OfType<InsulationLiningBase>()
            .FirstOrDefault();

    /// <summary>
    /// Only pipes and ducts are asked for insulation ids; other kinds give an empty collection.
    /// </summary>
    internal static ICollection<ElementId> InsulationIds(Document doc, MEPCurve run)
    {
        return run is Pipe or Duct
            ? InsulationLiningBase.GetInsulationIds(doc, run.Id)
            : [];
    }

    /// <summary>
    /// Only ducts are asked for lining ids.
    /// </summary>
    internal static ICollection<ElementId> LiningIds(Document doc, MEPCurve run)
    {
        return run is Duct
            ? InsulationLiningBase.GetLiningIds(doc, run.Id)
            : [];
    }

    // Only a name the design states is put back; Revit's generated
    // system name is left alone when the design names none.
    private void NameSystem(MEPCurve run, CreateMepCurveCommand command)
    {
        // Nothing happens when the design names no system or the run belongs to no system.
        if (command.System is not { Name.Length: > 0 } system || run.MEPSystem is not {} live)
            return;
        // Skipping an equal name avoids a write that would change nothing.
        if (live.Name == system.Name)
            return;

        try
        {
            // Revit refuses a name another network already has; that refusal is logged and the run
            // keeps its generated name. Other exceptions propagate to Create's catch.
            live.Name = system.Name;
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException
            or Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            _log.Warning(
                "forward apply: system of {Name} keeps Revit's name {Live}; {System} is another network's",
                command.SourceName, live.Name, system.Name);
        }
    }

    internal static (MEPCurveType Type, MepTypeCandidate Candidate)[] CurveTypes(
        Document doc,
        MepCurveKind curve)
    {
        // Any kind other than pipe, duct or cable tray is collected as a conduit type.
        var curveClass = curve switch
        {
            MepCurveKind.Pipe => typeof(PipeType),
            MepCurveKind.Duct => typeof(DuctType),
            MepCurveKind.CableTray => typeof(CableTrayType),
            _ => typeof(ConduitType),
        };

        // Every type of that class in the document, each paired with the candidate form that
        // MepRevitChoices chooses among.
        return new FilteredElementCollector(doc)
            .OfClass(curveClass)
            .Cast<MEPCurveType>()
            .Select(type => (type, CandidateOf(type)))
            .ToArray();
    }

    /// <summary>
    /// Detail carries the profile name for duct types and is empty for every other kind, which is
    /// what CurveTypeOf compares against.
    /// </summary>
    internal static MepTypeCandidate CandidateOf(MEPCurveType type) =>
        new(type.Name, type is DuctType duct ? DuctShape(duct.Shape) : "");

    private static ElementId? CurveTypeOf(Document doc, CreateMepCurveCommand command)
    {
        // MepRevitChoices picks a name among the candidates; the type is then the one with that
        // name whose detail matches the command's shape.
        var candidates = CurveTypes(doc, command.Curve);
        var name = MepRevitChoices.CurveType(candidates.Select(type => type.Candidate).ToArray(), command);
        var shape = ElementUpdatePlan.ShapeOf(command);

        // When nothing matches, FirstOrDefault gives the default tuple with a null Type, so the
        // result is null. Example: the only type named "X" is Round but the command wants
        // Rectangular, so Create reports family_type.
        return candidates
            .FirstOrDefault(type => type.Candidate.Name == name
                && type.Candidate.Detail == shape)
            .Type
            ?.Id;
    }

    /// <summary>
    /// The three known profiles map to fixed names that KindOf parses as ConnectorShape; any other
    /// value falls back to its enum name.
    /// </summary>
    private static string DuctShape(ConnectorProfileType shape) =>
        shape switch
        {
            ConnectorProfileType.Round => "Round",
            ConnectorProfileType.Rectangular => "Rectangular",
            ConnectorProfileType.Oval => "Oval",
            _ => shape.ToString(),
        };

    // A network's class and ancestry are chosen when it is made and are not
    // changed, which is why a network that already exists is joined rather
    // than re-made.
    internal static (MEPSystemType Type, MepTypeCandidate Candidate)[] SystemTypes(
        Document doc,
        MepCurveKind curve)
    {
        // Only pipes and ducts have system types here; trays and conduits get an empty array.
        if (curve is not (MepCurveKind.Pipe or MepCurveKind.Duct))
            return [];

        var type = curve == MepCurveKind.Pipe
            ? typeof(PipingSystemType)
            : typeof(MechanicalSystemType);

        // Each candidate's detail is the classification's enum name, which SystemTypeId later
        // parses back.
        return new FilteredElementCollector(doc)
            .OfClass(type)
            .Cast<MEPSystemType>()
            .Select(type => (
                type,
                new MepTypeCandidate(type.Name, type.SystemClassification.ToString())))
            .ToArray();
    }

    private static ElementId SystemTypeId(
        Document doc,
        MepCurveKind curve,
        MepSystemTypePick pick)
    {
        // Joining uses an existing type of the picked name; First throws when no type of that name
        // exists.
        if (pick.Action == MepSystemTypeAction.Join)
        {
            return SystemTypes(doc, curve)
                .First(type => type.Candidate.Name == pick.Name)
                .Type
                .Id;
        }

        // The classification text is parsed back into Revit's enum, so it must be one of that
        // enum's names.
        var classification = Enum.Parse<MEPSystemClassification>(pick.Classification);

        // The new type takes the pick's name and classification.
        Element made = curve == MepCurveKind.Pipe
            ? PipingSystemType.Create(doc, classification, pick.Name)
            : MechanicalSystemType.Create(doc, classification, pick.Name);

        // A type this add has just made carries the suite's marker, so it is
        // recognised later without any bookkeeping of its own.
        RevitMintedTypeStamp.Mark(made);

        return made.Id;
    }

    /// <summary>
    /// Ordering by ordinal name makes the choice deterministic when a document has several types of
    /// T; null when there is none.
    /// </summary>
    private static T? First<T>(Document doc)
        where T : Element =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(T))
            .Cast<T>()
            .OrderBy(type => type.Name, StringComparer.Ordinal)
            .FirstOrDefault();

    // Asked, refused. These fields are excluded from the loader's diff, so a
    // curve that could not take one the reader exported would be incomplete in
    // a way the intent record now admits rather than hides.
    private void Report(
        CreateMepCurveCommand command,
        string field,
        string requested,
        string actual,
        string reason,
        double? actualValue = null,
        string? missing = null)
    {
        // Recording the field here is what keeps it out of Create's clean sweep.
        _reported.Add(field);
        _log.Warning(
            "forward apply: {Kind} {Name} {Field}: {Reason}",
            command.Kind, command.SourceName, field, reason);
        // Every refusal reaches the sink with severity "high"; actualValue is set only where a
        // number was read back, as in Size.
        _inapplicableIntents?.Report(new InapplicableIntent(
            command.SourceName,
            field,
            requested,
            actual,
            reason,
            "high",
            actualValue,
            Missing: missing));
    }

    /// <summary>
    /// Lookup order: the cached entry, then the list after pruning dead documents, and otherwise a
    /// new empty entry that is added and cached.
    /// </summary>
    private DocumentReceipts ReceiptsFor(Document document)
    {
        var cached = _lastReceipts;
        // Documents are compared through RevitDocumentKeys rather than by reference.
        if (cached is not null && RevitDocumentKeys.IsSameDocument(cached.Document, document, _log))
            return cached;

        _receipts.RemoveAll(item => !item.Document.IsValidObject);
        _lastReceipts = _receipts.Find(item =>
            RevitDocumentKeys.IsSameDocument(item.Document, document, _log));
        if (_lastReceipts is not null)
            return _lastReceipts;

        _lastReceipts = new DocumentReceipts(
            document, new Dictionary<string, string>(StringComparer.Ordinal));
        _receipts.Add(_lastReceipts);
        return _lastReceipts;
    }

    private void RememberGeneratedSystem(Pipe pipe)
    {
        // Only a pipe in a piping system gets a receipt.
        if (pipe.MEPSystem is not PipingSystem system)
            return;

        var audit = RevitDocumentWriteGuard.CurrentAudit(pipe.Document);
        // The receipt is kept only when the current write audit shows the system was added in this
        // write; with no audit, nothing is kept.
        if (audit?.WasAdded(system.Id.Value) != true)
            return;

        // A later receipt for the same system replaces the earlier one.
        ReceiptsFor(pipe.Document).Systems[system.UniqueId] = pipe.UniqueId;
    }

    /// <summary>
    /// Returns null when the generated system may be removed along with this pipe, otherwise the
    /// first reason it may not.
    /// </summary>
    internal string? GeneratedSystemRemovalRefusal(Pipe pipe)
    {
        // The receipt must exist and name this very pipe as the one the system was created with.
        if (pipe.MEPSystem is not PipingSystem system
            || !ReceiptsFor(pipe.Document).Systems
                .TryGetValue(system.UniqueId, out var receivedRoot)
            || receivedRoot != pipe.UniqueId)
        {
            return "The system has no receipt for its creation with this pipe.";
        }
        // The pipe is the only root, so the network may hold nothing else but this pipe's own
        // insulation or lining.
        if (!HasOnlyRootsAndHostedCoverings(
            pipe.Document, new HashSet<long> { pipe.Id.Value }, NetworkMembers(system)))
        {
            return "The system also contains other network members.";
        }

        // Without a current audit or its preservation record, the system counts as changed.
        var audit = RevitDocumentWriteGuard.CurrentAudit(pipe.Document);
        return audit?.Preservation is { } preservation
            && audit.HasUnchangedCreatedMepSystem(system, preservation)
            ? null
            : "The system has changed since its creation.";
    }

    /// <summary>
    /// Members come from both the piping network and the system's elements; repeats are harmless to
    /// HasOnlyRootsAndHostedCoverings.
    /// </summary>
    internal static IEnumerable<long> NetworkMembers(PipingSystem system) =>
        system.PipingNetwork.Cast<Element>()
            .Concat(((MEPSystem)system).Elements.Cast<Element>())
            .Select(member => member.Id.Value);

    /// <summary>
    /// True when every member is a root or a covering hosted on a root, and every root was among
    /// the members.
    /// </summary>
    internal static bool HasOnlyRootsAndHostedCoverings(
        Document document,
        IReadOnlySet<long> roots,
        IEnumerable<long> members)
    {
        var ownedRoots = new HashSet<long>();
        foreach (var id in members)
        {
            if (roots.Contains(id))
            {
                ownedRoots.Add(id);
                continue;
            }

            // Any member that is not a root and not an insulation or lining hosted on a root makes
            // the answer false at once.
            if (document.GetElement(new ElementId(id))
                    is not InsulationLiningBase covering
                || !roots.Contains(covering.HostElementId.Value))
                return false;
        }

        // Example: roots {7}; members {7, 12}, with 12 insulation on 7, give true; members {12}
        // alone give false because 7 was never seen; members {7, 9}, with 9 a fitting, give false.
        return roots.IsSubsetOf(ownedRoots);
    }

    // Every joint of the run. Its end is the end point its connector is
    // nearer to; the peer is named by the binding when it has one, and a
    // fitting no one has bound is looked through to the members beyond it.
    internal static IEnumerable<MepLiveJoint> JointsOf(MEPCurve run, Func<long, string?> named) =>
        EndJoints(run, named)
            .Select(joint => new MepLiveJoint(
                joint.End,
                named(joint.Peer.Id.Value) ?? ElementUpdatePlan.UnnamedPeer(joint.Peer.Id.Value)));

    // What reading the model hands the differ about the network, in the
    // producer's own units. A member it did not produce reads back under a
    // stable name of its own.
    internal static IEnumerable<(string Field, object? Value)> NetworkFields(
        MEPCurve run,
        Func<long, string?> bound,
        IEnumerable<string> builtPeers,
        bool withSystem)
    {
        // The system field is emitted only when asked for and when the run's system has an
        // MEPSystemType; its value carries the name, type name, classification and IFC global id.
        if (withSystem && run.MEPSystem is { } system)
        {
            var document = run.Document;
            if (document.GetElement(system.GetTypeId()) is MEPSystemType type)
                yield return ("system", MepNetworkReadback.SystemValue(
                    system.Name, type.Name, type.SystemClassification.ToString(),
                    RevitIfcExporter.GlobalIdFor(system)));
        }

        // An unbound peer gets a stable name from its Revit name and id; connector positions are
        // converted from feet to meters.
        var joints = EndJoints(run, bound)
            .Select(joint => new MepReadJoint(
                joint.End,
                bound(joint.Peer.Id.Value)
                    ?? ReverseAddNaming.StableName(joint.Peer.Name, joint.Peer.Id.Value),
                new PointXYZ(
                    RevitLengthUnits.ToMeters(joint.Connector.Origin.X),
                    RevitLengthUnits.ToMeters(joint.Connector.Origin.Y),
                    RevitLengthUnits.ToMeters(joint.Connector.Origin.Z))));
        yield return ("joints", MepNetworkReadback.JointsValue(joints, builtPeers));
    }

    internal static bool SystemTypeIsPersons(
        Document doc,
        MEPCurve run,
        CreateMepCurveCommand written)
    {
        // The candidates and the run's live system-type name are passed on, and MepNetworkReadback
        // decides the answer.
        var candidates = SystemTypes(doc, written.Curve)
            .Select(type => type.Candidate)
            .ToArray();
        return MepNetworkReadback.SystemTypeIsPersons(candidates, written, SystemTypeNameOf(doc, run));
    }

    private static IEnumerable<(int End, Element Peer, Autodesk.Revit.DB.Connector Connector)>
        EndJoints(MEPCurve run, Func<long, string?> bound)
    {
        // A run without a location curve yields no joints.
        if (run.Location is not LocationCurve { Curve: {} curve })
            yield break;

        foreach (var connector in RevitMepJoints.EndConnectors(run))
        {
            // A connector counts toward the endpoint it is nearer to, and a tie goes to end 0.
            // Example: 0.1 ft from the start and 9.9 ft from the end gives 0.
            var end = connector.Origin.DistanceTo(curve.GetEndPoint(0))
                <= connector.Origin.DistanceTo(curve.GetEndPoint(1))
                    ? 0
                    : 1;

            foreach (var other in RevitMepJoints.Connected(connector))
            {
                var owner = other.Owner;
                // An unbound fitting is looked through to the owners on its other connectors,
                // leaving out this run and the fitting itself; a bound fitting or any other
                // element is its own peer.
                var peers = owner is FamilyInstance fitting
                    && RevitMepJoints.IsFitting(fitting)
                    && bound(owner.Id.Value) is null
                    ? RevitMepJoints.Connectors(fitting.MEPModel?.ConnectorManager)
                        .SelectMany(RevitMepJoints.Connected)
                        .Where(candidate => candidate.Owner.Id != run.Id
                            && candidate.Owner.Id != owner.Id)
                    : [other];

                // A tee at one end yields two peers with the same end index.
                foreach (var peer in peers)
                    yield return (end, peer.Owner, peer);
            }
        }
    }

    // It rides in on run creation only, so a forward edit that does not touch
    // the creation fields is not taken to claim it.
    internal HeldFields CreateHeld(long runId)
    {
        // Remove succeeds only for an unconsumed id, so the evidence hold is returned at most once
        // per created run.
        if (!_unstampedCreates.Remove(runId))
            return default;
        return HeldFields.SystemEvidence;
    }

    /// <summary>
    /// The live system counts as the design's only when the design names a system and the names are
    /// exactly equal.
    /// </summary>
    private static MEPSystem? DesignSystemOf(MEPCurve run, CreateMepCurveCommand command)
    {
        if (run.MEPSystem is not {} live)
            return null;
        if (command.System is not { Name.Length: > 0 } system || live.Name != system.Name)
            return null;
        return live;
    }

    /// <summary>
    /// Stamps are read only when there is an evidence plan and the run sits in the design's own
    /// system.
    /// </summary>
    private static EquatableArray<EvidenceStamp>? SystemEvidenceOf(
        MEPCurve run, CreateMepCurveCommand target) =>
        target.SystemEvidence is {} plan && DesignSystemOf(run, target) is {} system
            ? RevitEvidenceStamps.Read(system, plan)
            : null;

    /// <summary>The live system name of a run that is outside the system its evidence declares.</summary>
    private static string? OutsideItsSystem(MEPCurve run, CreateMepCurveCommand target) =>
        target.SystemEvidence is {Refusal: null} && DesignSystemOf(run, target) is null
            ? run.MEPSystem?.Name ?? string.Empty
            : null;

    /// <summary>
    /// Returns false only when writing the stamps fails; every skip returns true, so nothing is
    /// held for it.
    /// </summary>
    private bool StampSystem(
        Document doc, MEPCurve run, CreateMepCurveCommand command, bool create)
    {
        var plan = command.SystemEvidence;
        if (plan is null)
            return true;

        // A refusal plan is written onto the run, not its system, and its result is not checked.
        if (plan.Refusal is not null)
        {
            RevitEvidenceStamps.Write(
                run, plan, command.SourceName, _inapplicableIntents);
            return true;
        }

        var system = DesignSystemOf(run, command);
        // When the run is not in the design's system, nothing is stamped; if the plan declares
        // evidence, an outside-its-system intent is reported instead.
        if (system is null)
        {
            if (UncarriedSystemEvidence.Declares(plan))
            {
                _inapplicableIntents?.Report(
                    UncarriedSystemEvidence.OutsideItsSystem(
                        plan,
                        command.SourceName,
                        command.System?.Name ?? string.Empty,
                        run.MEPSystem?.Name ?? string.Empty
                    )
                );
            }
            return true;
        }

        // On creation, stamping goes ahead only when ElementUpdatePlan agrees, given the stamps
        // the system already carries.
        if (create && !ElementUpdatePlan.CreateStampsSystem(
                RevitEvidenceStamps.Read(system, plan)))
            return true;

        // A sub-transaction lets a failed write be rolled back without undoing the run's own
        // changes in the enclosing transaction.
        using var stamps = RevitDocumentWriteGuard.NewSubTransaction(doc);
        stamps.Start();
        var written = RevitEvidenceStamps.Write(
            system, plan, command.SourceName, _inapplicableIntents);
        if (written)
            stamps.Commit();
        else
            stamps.RollBack();
        return written;
    }

    public static MepCurveLive ReadLive(
        Document doc,
        MEPCurve run,
        CreateMepCurveCommand target,
        UpdateContext context,
        Func<string, long?>? resolveBound
    )
    {
        // Peers named by the target and by the last written command are both resolved, so a joint
        // that was dropped can still be recognised by name.
        var wanted = target
            .Joints.Select(joint => joint.PeerSourceName)
            .Concat(
                context.LastWritten is CreateMepCurveCommand last
                    ? last.Joints.Select(joint => joint.PeerSourceName)
                    : []
            )
            .Distinct(StringComparer.Ordinal);
        // Unresolved names are skipped, and the first name for an id is kept; with no resolver,
        // every joint peer reads as unnamed.
        var peers = new Dictionary<long, string>();
        foreach (var peer in wanted)
        {
            if (resolveBound?.Invoke(peer) is { } id)
                peers.TryAdd(id, peer);
        }

        // The second section holds only the insulation and lining thicknesses, with no diameter.
        return new MepCurveLive(
            run.Pinned,
            AxisOf(run),
            run.ReferenceLevel?.Id.Value,
            RevitCreatorSupport.LevelCandidatesOf(doc),
            doc.GetElement(run.GetTypeId()) is MEPCurveType type ? CandidateOf(type) : default,
            CurveTypes(doc, target.Curve).Select(candidate => candidate.Candidate).ToArray(),
            SectionOf(run, target),
            new MepSection(
                null,
                ThicknessMeters(InsulationOf(doc, run)),
                ThicknessMeters(LiningOf(doc, run))
            ),
            SystemTypeNameOf(doc, run),
            SystemTypes(doc, target.Curve).Select(candidate => candidate.Candidate).ToArray(),
            JointsOf(run, id => peers.GetValueOrDefault(id)).ToArray(),
            new HashSet<string>(peers.Values, StringComparer.Ordinal)
        )
        {
            SystemEvidence = SystemEvidenceOf(run, target),
            OutsideItsSystem = OutsideItsSystem(run, target),
        };
    }

    /// <summary>
    /// No disconnection is supplied, so a field list that includes Joints is refused.
    /// </summary>
    public bool WriteInPlace(
        Document doc,
        MEPCurve run,
        CreateMepCurveCommand target,
        IReadOnlyList<ElementField> fields,
        Action<HeldFields>? held = null
    ) => WriteInPlace(doc, run, target, fields, (RevitMepFixtureDisconnection?)null, held);

    /// <summary>
    /// A fixture disconnection is read only when Joints is written, using the current audit's
    /// preservation record.
    /// </summary>
    internal bool WriteInPlace(
        Document doc,
        MEPCurve run,
        CreateMepCurveCommand target,
        IReadOnlyList<ElementField> fields,
        UpdateContext context,
        Func<string, long?> resolveBound,
        Func<long, bool> owns,
        Func<string, bool> peerMayWrite,
        string? projectId = null,
        Action<HeldFields>? held = null
    ) =>
        WriteInPlace(
            doc,
            run,
            target,
            fields,
            fields.Contains(ElementField.Joints)
                ? RevitMepFixtureDisconnection.Read(run, target, context, resolveBound, owns, peerMayWrite, RevitDocumentWriteGuard.CurrentAudit(doc)?.Preservation, projectId)
                : null,
            held
        );

    private bool WriteInPlace(
        Document doc,
        MEPCurve run,
        CreateMepCurveCommand target,
        IReadOnlyList<ElementField> fields,
        RevitMepFixtureDisconnection? disconnection,
        Action<HeldFields>? held
    )
    {
        // Joints cannot be written without a disconnection to carry them.
        if (fields.Contains(ElementField.Joints) && disconnection is null)
            return false;

        var preservation = RevitDocumentWriteGuard.CurrentAudit(doc)?.Preservation;
        // A disconnection needs the audit's preservation record both to capture fixtures and to
        // enlist afterwards.
        if (disconnection is not null && preservation is null)
            return false;

        // Fixture observations are captured before the transaction opens, so they describe the
        // model as it was before the write.
        var fixtures = disconnection?.Capture(preservation)
            ?? Array.Empty<RevitNativePreservation.Observation>();
        // Cleared here so refusals from Size and Insulate during this write are counted afresh.
        _reported.Clear();

        // A missing level refuses the write before any transaction is started.
        var level = RevitCreatorSupport.ResolveNearestLevel(doc, target.LevelElevationMeters, target.LevelName);
        if (level is null)
        {
            _log.Warning(
                "forward apply: {Kind} {Name} has no level in the document; not updated",
                target.Kind, target.SourceName);
            return false;
        }
        var command = target.OnLevelAt(RevitLevelElevation.ProjectMeters(level));

        using var tx = RevitDocumentWriteGuard.NewTransaction(
            doc,
            FennoRaTransactionName.For(TransactionOp.Update, target.Kind, target.SourceName));
        tx.Start();
        RevitInPlaceWrite.Suppress(tx);
        // The run is disconnected inside the transaction, before its fields change.
        disconnection?.Disconnect();

        // Each step runs only if the one before it succeeded; when Write fails, the commit is not
        // attempted, and the verifications and the system enlistment run only after a commit.
        var written =
            Write(doc, run, level, command, fields, held)
            && tx.Commit() == TransactionStatus.Committed
            && (disconnection?.Verify() ?? true)
            && fixtures.All(fixture => fixture.Verify())
            && (disconnection is null || disconnection.EnlistNewSystem(preservation!));

        // Enlisting the fixtures and remembering a generated system happen only after every check
        // has passed.
        if (written && disconnection is not null)
        {
            disconnection.Enlist(preservation!, fixtures);
            if (run is Pipe pipe)
                RememberGeneratedSystem(pipe);
        }

        _log.Debug(
            "forward apply: {Kind} ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
            target.Kind,
            run.Id.Value,
            target.SourceName,
            string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
            written ? "written" : "refused");
        return written;
    }

    private bool Write(
        Document doc,
        MEPCurve run,
        Level level,
        CreateMepCurveCommand command,
        IReadOnlyList<ElementField> fields,
        Action<HeldFields>? held)
    {
        // Fields are applied in the order level, type, location, section, coverings, system
        // evidence, then a regenerate.
        if (fields.Contains(ElementField.Level))
            run.ReferenceLevel = level;

        if (fields.Contains(ElementField.Type))
        {
            // A type that cannot be resolved refuses the whole write; changes already made stay
            // uncommitted because the caller does not commit.
            if (CurveTypeOf(doc, command) is not {} type)
                return false;
            run.ChangeTypeId(type);
        }

        if (fields.Contains(ElementField.Location))
        {
            if (run.Location is not LocationCurve location)
                return false;
            // The location is replaced with a straight line between the design's ends, converted
            // to feet.
            location.Curve = Line.CreateBound(
                RevitMepJoints.Feet(command.StartMeters),
                RevitMepJoints.Feet(command.EndMeters));
        }

        if (fields.Contains(ElementField.Section))
            Size(run, command);

        // When Insulation is not among the fields, insulated is true without calling Insulate.
        var insulated = !fields.Contains(ElementField.Insulation) || Insulate(doc, run, command);
        // A failed stamp does not fail the write; the field is handed to the held callback
        // instead.
        if (insulated
            && fields.Contains(ElementField.SystemEvidence)
            && !StampSystem(doc, run, command, false))
        {
            held?.Invoke(HeldFields.SystemEvidence);
        }

        doc.Regenerate();
        return insulated;
    }

    /// <summary>
    /// For a run whose level, type, location, section or insulation is written, returns the
    /// distinct ids of fittings at its ends plus its insulation and lining; any other element or
    /// field set gives none.
    /// </summary>
    internal static IEnumerable<long> PartsAWriteMoves(
        Element element,
        IReadOnlyCollection<ElementField> fields)
    {
        if (element is not MEPCurve run
            || !fields.Any(field => field is ElementField.Level or ElementField.Type
                or ElementField.Location or ElementField.Section or ElementField.Insulation))
        {
            return [];
        }

        var doc = run.Document;
        return RevitMepJoints.EndConnectors(run)
            .SelectMany(RevitMepJoints.Connected)
            .Select(other => other.Owner)
            .OfType<FamilyInstance>()
            .Where(RevitMepJoints.IsFitting)
            .Select(owner => owner.Id.Value)
            .Concat(InsulationIds(doc, run).Select(id => id.Value))
            .Concat(LiningIds(doc, run).Select(id => id.Value))
            .Distinct();
    }

    /// <summary>
    /// A pipe is always Round and a tray always Rectangular; a duct whose profile name does not
    /// parse as a ConnectorShape gives null.
    /// </summary>
    internal static (MepCurveKind Kind, ConnectorShape Shape)? KindOf(MEPCurve run) =>
        run switch
        {
            Pipe => (MepCurveKind.Pipe, ConnectorShape.Round),
            Duct { DuctType.Shape: { } shape } when Enum.TryParse<ConnectorShape>(
                    DuctShape(shape),
                    out var ductShape
                ) => (MepCurveKind.Duct, ductShape),
            CableTray => (MepCurveKind.CableTray, ConnectorShape.Rectangular),
            Conduit => (MepCurveKind.Conduit, ConnectorShape.Round),
            _ => null,
        };

    internal static IEnumerable<(string Field, object? Value)> SpecFields(
        MEPCurve run,
        MepCurveKind curve,
        ConnectorShape shape)
    {
        // Only sizes that were measured are emitted; a pipe yields diameter alone.
        var section = SectionOf(run, curve, shape);
        foreach (var (field, value) in new[]
        {
            ("diameter", section.Diameter),
            ("width", section.Width),
            ("height", section.Height),
        })
        {
            if (value is {} meters)
                yield return (field, meters);
        }

        var doc = run.Document;
        // Insulation is always emitted, as 0 when the run has none; lining appears only for ducts.
        yield return ("insulation_thickness", ThicknessMeters(InsulationOf(doc, run)));
        if (curve == MepCurveKind.Duct)
            yield return ("lining_thickness", ThicknessMeters(LiningOf(doc, run)));

        if (doc.GetElement(run.GetTypeId()) is MEPCurveType type)
        {
            // Both name and type_name are the type's name, alongside its family name and the run's
            // category name.
            yield return ("family_type", new Dictionary<string, object>
            {
                ["name"] = type.Name,
                ["family"] = type.FamilyName,
                ["type_name"] = type.Name,
                ["category"] = new Dictionary<string, object>
                {
                    ["name"] = run.Category?.Name ?? string.Empty,
                },
            });
        }
    }

    private static ElementAxis? AxisOf(MEPCurve run)
    {
        // Only a straight line yields an axis; any other curve, or no location curve, gives null.
        if (
            run.Location is not LocationCurve { Curve: Line curve }
        )
        {
            return null;
        }

        return new ElementAxis(
            RevitCreatorSupport.ToPointXYZ(curve.GetEndPoint(0)),
            RevitCreatorSupport.ToPointXYZ(curve.GetEndPoint(1)),
            null
        );
    }

    private static MepSection SectionOf(MEPCurve run, CreateMepCurveCommand target) =>
        SectionOf(run, target.Curve, target.Shape);

    internal static MepSection SectionOf(
        MEPCurve run,
        MepCurveKind curve,
        ConnectorShape shape)
    {
        // A field that is not in the kind's parameter list, or whose parameter has no value, reads
        // as null. Example: a pipe gives null width and height.
        double? Measured(string field) =>
            SizeParameters(curve, shape)
                .Where(size => size.Field == field)
                .Select(size => run.get_Parameter(size.Parameter) is { HasValue: true } parameter
                    ? RevitLengthUnits.ToMeters(parameter.AsDouble())
                    : (double?)null)
                .FirstOrDefault();

        return new MepSection(Measured("diameter"), Measured("width"), Measured("height"));
    }

    /// <summary>
    /// No layer reads as 0, the same value that makes Insulate delete an existing layer.
    /// </summary>
    internal static double ThicknessMeters(InsulationLiningBase? layer) =>
        layer is null ? 0 : RevitLengthUnits.ToMeters(layer.Thickness);

    internal static string SystemTypeNameOf(Document doc, MEPCurve run)
    {
        // The piping system-type parameter is tried first, then the duct one; with neither, or a
        // parameter that holds no element id, the name is empty.
        var parameter =
            run.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM)
            ?? run.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);

        return parameter?.StorageType == StorageType.ElementId
            ? doc.GetElement(parameter.AsElementId()) is MEPSystemType type
                ? type.Name
                : string.Empty
            : string.Empty;
    }
}
