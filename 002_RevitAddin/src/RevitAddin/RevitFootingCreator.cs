using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Writes a team's structural-footing and pile intents into a Revit document. A pad footing
/// resolves to a structural isolated footing (<c>NewFamilyInstance</c> with
/// <c>StructuralType.Footing</c>, the authored pad type resolved by <c>Family : TypeName</c> and
/// activated, and its IFC predefined type stamped). A strip footing resolves to a wall foundation
/// (<c>WallFoundation.Create</c> hosted on the project wall the DSL names). A pile is placed as a
/// structural foundation instance stamped <c>IfcPile</c>, gated on its pile cap. Transactions run
/// here; unmatched references, a missing host wall or cap, or absent foundation types surface as
/// deferred results, with findings in the <c>InapplicableIntent</c> contract (<c>family_type</c>,
/// <c>wall_id</c>, <c>length</c>); the DSL and IFC remain the truth.
/// </summary>
public sealed class RevitFootingCreator
{
	private const string Noun = "Footing";
	private const string PileNoun = "Pile";

	private readonly ILogger _log;
	private readonly IInapplicableIntentSink? _inapplicableIntents;
	private readonly HostTypePicks? _hostTypePicks;
	private Document? _activeDocument;

	public RevitFootingCreator(
		ILogger log, IInapplicableIntentSink? inapplicableIntents = null,
		HostTypePicks? hostTypePicks = null)
	{
		// The log is required. The sink and type picks are optional, and while they are absent,
		// findings and placements are simply not recorded.
		_log = log ?? throw new ArgumentNullException(nameof(log));
		_inapplicableIntents = inapplicableIntents;
		_hostTypePicks = hostTypePicks;
	}

	/// <summary>
	/// Create calls made before a document is set, or after it is cleared with null, return
	/// Deferred.
	/// </summary>
	public void SetActiveDocument(Document? document) => _activeDocument = document;

	/// <summary>Apply one footing intent within the active document; deferred when no document is set.</summary>
	/// <param name="hostResolver">Name → document element ID lookup for strip footings, resolving the
	/// <c>wall_id</c>.</param>
	public CreateResult CreateFooting(CreateFootingCommand command, Func<string, long?>? hostResolver = null)
	{
		ArgumentNullException.ThrowIfNull(command);
		var doc = _activeDocument;
		if (doc is null)
		{
			_log.Warning("forward apply: no active document; deferring footing {Footing}", command.SourceName);
			return CreateResult.Deferred;
		}

		// The comparison is exact and case-sensitive. Any other kind, including pile_cap, takes
		// the pad path.
		if (command.FootingKind == "strip")
			return CreateStripFooting(doc, command, hostResolver);

		// The level is resolved before the type, and a document with no level fails rather than
		// deferring.
		var level = RevitCreatorSupport.ResolveNearestLevel(doc, command.LevelElevationMeters, command.LevelName);
		if (level is null)
		{
			_log.Warning("forward apply: no Level in document; skipping footing {Footing}", command.SourceName);
			return CreateResult.Failed;
		}

		var description = $"footing {command.SourceName}";
		var symbol = ResolvePad(doc, command, out var blindFallback, out var diverged, out var pendingMint,
			out var sizeSubstitution);
		if (diverged)
		{
			// The authored family/type is not loaded: an authored library entry waits for the user
			// instead of collapsing to another type.
			_log.Warning("forward apply: authored structural family '{Family} : {Type}' not loaded for {Footing};"
				+ " suspending pending user input",
				command.Family.Value, command.TypeName.Value, command.SourceName);
			// An empty family name counts as having no library entry. Otherwise only the family
			// name is compared, so a loaded family whose authored type is missing still counts as
			// an entry.
			var hasEntry = !command.Family.IsEmpty && RevitCreatorSupport.FamilySymbolsOf(doc)
				.Any(loaded => loaded.Family.Name == command.Family.Value);
			return Wait(LibraryFamilyMiss.Decide(command, hasEntry,
				(CreateResult.DeferredNeedsUserInput,
					StructuralSymbolResolution.MissingFamilyIntent(
						command.SourceName, command.Family, command.TypeName, "(no structural family placed)"))));
		}

		if (symbol is null)
		{
			_log.Warning("forward apply: no structural foundation family loaded; deferring footing {Footing}",
				command.SourceName);
			return Wait(LibraryFamilyMiss.Decide(command, false,
				(CreateResult.DeferredMissingFamily, null)));
		}

		RevitCreatorSupport.ReportArbitraryStructuralFamily(
			_inapplicableIntents, blindFallback && command.Authority == TypeAuthority.Authored,
			command.SourceName, "structural foundation");

		var sizeReport = new RevitCreatorSupport.StructuralSizeReport(
			_inapplicableIntents, command.SourceName, "structural foundation", sizeSubstitution);
		var placed = StructuralPlacement.Point(command.LocationXMeters, command.LocationYMeters, command.LocationZMeters);
		var location = new XYZ(placed.X, placed.Y, placed.Z);

		try
		{
			FamilyInstance pad;
			using (var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName)))
			{
				tx.Start();
				// Apply-time failures are suppressed instead of surfacing as dialogs.
				var failureOptions = tx.GetFailureHandlingOptions();
				// Apply-time failures are preprocessed away, and SetClearAfterRollback drops them
				// once a rollback happens, so no dialog reaches the user.
				failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
				failureOptions.SetClearAfterRollback(true);
				tx.SetFailureHandlingOptions(failureOptions);
				// Minting runs inside the transaction, so a rollback also discards any type minted
				// for this pad.
				var activeSymbol = RevitCreatorSupport.MintAndActivate(
					doc, symbol, pendingMint, in sizeReport, _log, description);
				pad = doc.Create.NewFamilyInstance(location, activeSymbol, level, StructuralType.Footing);
				// The predefined type is derived from the placed instance, so it can only be read
				// after NewFamilyInstance. A null or empty result leaves the IFC type unstamped.
				var predefinedType = RevitFoundationKind.PredefinedTypeFor(pad, command.FootingKind);
				if (predefinedType is not null && predefinedType.Length > 0)
					RevitIfcExportClass.StampPredefinedType(pad, predefinedType);

				var status = tx.Commit();
				if (status != TransactionStatus.Committed)
				{
					_log.Warning("forward apply: footing {Footing} not committed (status={Status})",
						command.SourceName, status);
					return CreateResult.Failed;
				}
			}

			// Findings are cleared only after a successful commit. A failed or thrown apply leaves
			// earlier findings in place.
			_inapplicableIntents?.ReportClean(command.SourceName, "family_type");
			// The family and type recorded here come from the committed instance, which may be a
			// minted or substituted symbol rather than the authored name.
			_hostTypePicks?.Placed(command, command.Authority, pad.Symbol.Family.Name,
				pad.Symbol.Name, RevitMintedTypeStamp.IsMintedByFennoRa(pad.Symbol), pad.Id.Value);
			return CreateResult.Ok(pad.Id.Value);
		}
		catch (Exception ex)
		{
			_log.Error(ex, "forward apply: footing creation failed for {Footing}", command.SourceName);
			return CreateResult.Failed;
		}
	}

	/// <summary>
	/// Writes a strip footing as a Revit wall foundation on the project wall the DSL names
	/// (<c>wall_id</c>). Re-apply is idempotent: an existing foundation on the wall is left untouched
	/// and reported as matched.
	/// </summary>
	private CreateResult CreateStripFooting(Document doc, CreateFootingCommand command,
		Func<string, long?>? hostResolver)
	{
		if (string.IsNullOrEmpty(command.WallSourceName))
		{
			// No named host: Revit's wall foundation is a wall property — there is no
			// host-free creation verb to fall back to, so the strip waits for a wall_id
			// with the DSL/IFC still carrying the footing.
			_log.Warning("forward apply: strip footing {Footing} has no wall_id; suspending pending user input",
				command.SourceName);
			_inapplicableIntents?.Report(new InapplicableIntent(command.SourceName, "wall_id",
				"(no host wall)", "(no wall foundation placed)",
				"this strip footing names no host wall, so Lanlafen AI cannot place a Revit wall"
				+ " foundation; associate it with a perimeter wall (wall_id) and re-apply. The DSL and"
				+ " IFC still carry the footing.", "high"));
			return CreateResult.DeferredNeedsUserInput;
		}

		// An unresolved name, a missing resolver, or an id that is not a Wall all return plain
		// Deferred with no finding. The strip is retried once the wall binds.
		if (hostResolver?.Invoke(command.WallSourceName) is not { } hostWallId
			|| doc.GetElement(new ElementId(hostWallId)) is not Wall)
		{
			_log.Debug("forward apply: strip footing {Footing} host wall '{Host}' not bound yet; deferring",
				command.SourceName, command.WallSourceName);
			return CreateResult.Deferred;
		}

		// The wall foundation type: an authored reference matches a loaded type by exact
		// Family:TypeName; an unmatched authored reference waits for the user rather than silently
		// substituting another loaded type. No wall foundation type at all reports the requirement
		// and waits.
		var foundationType = RevitCreatorSupport.ResolveWallFoundationType(
			doc, command.Family.Value, command.TypeName.Value,
			out var boundToAuthored, out var authoredMiss);
		if (authoredMiss)
		{
			_log.Warning("forward apply: authored wall-foundation type '{Family} : {Type}' not loaded for {Footing};"
				+ " suspending pending user input",
				command.Family.Value, command.TypeName.Value, command.SourceName);
			// With no family named, the finding shows the type name alone.
			_inapplicableIntents?.Report(new InapplicableIntent(command.SourceName, "family_type",
				command.Family.IsEmpty
					? command.TypeName.Value
					: $"{command.Family.Value} : {command.TypeName.Value}",
				"(no wall foundation placed)",
				$"the authored wall foundation type '{command.Family.Value} : {command.TypeName.Value}' is not "
				+ "loaded in this document; a wall foundation type is a SYSTEM type, so "
				+ "Insert → Load Family cannot bring it in — rename or duplicate an existing wall"
				+ " foundation type (or bring one in from a structural template) to match the authored"
				+ " family/type_name exactly, and re-apply. The DSL and IFC still carry the footing.", "high"));
			return CreateResult.DeferredNeedsUserInput;
		}

		if (foundationType is null)
		{
			_log.Warning("forward apply: no wall foundation type in document; deferring strip footing {Footing}",
				command.SourceName);
			_inapplicableIntents?.Report(new InapplicableIntent(command.SourceName, "family_type",
				"a wall foundation type", "(no wall foundation placed)",
				"this document ships no wall foundation (continuous footing) type, so"
				+ " Lanlafen AI cannot place the strip footing; add a structural"
				+ " foundation wall type (a structural template supplies one) and re-apply. The DSL and"
				+ " IFC still carry the footing.", "high"));
			return CreateResult.DeferredNeedsUserInput;
		}

		RevitCreatorSupport.ReportArbitraryStructuralFamily(_inapplicableIntents, boundToAuthored,
			command.SourceName, "wall foundation");

		var hostId = new ElementId(hostWallId);
		// Re-apply finds any wall foundation already on the wall and returns it whatever its type.
		// This check runs after type resolution, so a missing or unmatched type still defers even
		// when a foundation already exists.
		if (FindWallFoundationOn(doc, hostId) is { } existing)
		{
			_inapplicableIntents?.ReportClean(command.SourceName, "family_type");
			_inapplicableIntents?.ReportClean(command.SourceName, "wall_id");
			return CreateResult.Ok(existing.Id.Value);
		}

		try
		{
			WallFoundation foundation;
			using (var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Create, Noun, command.SourceName)))
			{
				tx.Start();
				// Same failure suppression as structural pads.
				var failureOptions = tx.GetFailureHandlingOptions();
				failureOptions.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(null));
				failureOptions.SetClearAfterRollback(true);
				tx.SetFailureHandlingOptions(failureOptions);
				foundation = WallFoundation.Create(doc, foundationType.Id, hostId);
				var status = tx.Commit();
				if (status != TransactionStatus.Committed)
				{
					_log.Warning("forward apply: strip footing {Footing} not committed (status={Status})",
						command.SourceName, status);
					return CreateResult.Failed;
				}
			}

			_inapplicableIntents?.ReportClean(command.SourceName, "family_type");
			_inapplicableIntents?.ReportClean(command.SourceName, "wall_id");
			return CreateResult.Ok(foundation.Id.Value);
		}
		catch (Exception ex)
		{
			_log.Error(ex, "forward apply: strip footing creation failed for {Footing}", command.SourceName);
			return CreateResult.Failed;
		}
	}

	/// <summary>
	/// This scans every wall foundation in the document and takes the first one hosted on the wall.
	/// </summary>
	private static WallFoundation? FindWallFoundationOn(Document doc, ElementId wallId) =>
		new FilteredElementCollector(doc).OfClass(typeof(WallFoundation))
			.Cast<WallFoundation>().FirstOrDefault(wf => wf.WallId == wallId);

	/// <summary>
	/// Folds the live element into writable foundation facts: a pad — point, level, symbol and
	/// whether it is a pile cap; a strip only its pin state and the level candidates. "Not a
	/// footing" (null) otherwise.
	/// </summary>
	public static FootingPadLive? ReadLive(Document doc, Element element) => element switch
	{
		WallFoundation strip => new FootingPadLive(strip.Pinned, true, null, null,
			RevitCreatorSupport.LevelCandidatesOf(doc), null, false),
		FamilyInstance pad when RevitPointPlacement.IsKindOf(pad, ReverseFamilyKind.Footing)
			&& pad.Symbol is { } padSymbol
			=> new FootingPadLive(pad.Pinned, false, RevitPointPlacement.Read(pad),
				RevitCreatorSupport.LevelIdOrNull(pad.LevelId),
				RevitCreatorSupport.LevelCandidatesOf(doc), RevitFamilyParams.ToLiveSymbol(padSymbol),
				RevitFoundationKind.PointFootingKindOf(pad) == "pile_cap"),
		_ => null
	};

	/// <summary>
	/// Updates one pad in place: level, symbol, foundation kind (the IFC predefined type) and
	/// placement, each written only when its field is listed; the first refused write stops the rest.
	/// </summary>
	public bool WriteInPlace(Document doc, FamilyInstance pad, CreateFootingCommand target,
		IReadOnlyList<ElementField> fields)
	{
		// The writes chain with short-circuiting &&, so the first refused write skips all later
		// ones and nothing written earlier is undone here. The order is level, symbol, kind,
		// placement. PredefinedTypeFor reads the pad after ChangeType has run, so the kind is
		// worked out against the new type. MoveTo always runs and receives the field list to
		// decide what to move.
		var applied = (!fields.Contains(ElementField.Level)
				|| RevitInPlaceWrite.SetLevel(pad, BuiltInParameter.FAMILY_LEVEL_PARAM,
					RevitCreatorSupport.ResolveNearestLevel(doc, target.LevelElevationMeters, target.LevelName),
					Noun, target.SourceName))
			&& (!fields.Contains(ElementField.SymbolFields)
				|| RevitInPlaceWrite.ChangeType(doc, pad, () => ResolvePadSymbol(doc, target),
					Noun, target.SourceName))
			&& (!fields.Contains(ElementField.FoundationKind)
				|| RevitInPlaceWrite.SetParameter(pad, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE,
					RevitIfcExportClass.Holds(RevitFoundationKind.PredefinedTypeFor(pad, target.FootingKind)),
					Noun, target.SourceName))
			&& RevitPointPlacement.MoveTo(doc, pad, DesignPlacement.Of(target), fields, Noun, target.SourceName);
		_log.Debug("forward apply: footing ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
			pad.Id.Value, target.SourceName, string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
			applied ? "written" : "refused");
		return applied;
	}

	/// <summary>Reads a strip footing's writable facts: level, host wall (suspended until the host is bound), type.</summary>
	public LiveReadResult ReadStripLive(Document doc, Element element, CreateFootingCommand target,
		UpdateContext context, Func<string, long?>? hostResolver)
	{
		// Without a resolver, or while the wall name is unbound, the update is suspended rather
		// than read.
		if (hostResolver?.Invoke(target.WallSourceName) is not { } wallId)
		{
			_log.Debug("forward apply: strip footing {Footing} host wall '{Host}' not bound yet; deferring its update",
				target.SourceName, target.WallSourceName);
			return LiveReadResult.Unread(UpdateOutcome.SuspendedAwaitingHostBinding);
		}

		// The wall bound at the last write is passed beside the current wall, so a host change can
		// be detected. It is null when nothing was written before.
		var previousWallId = context.LastWritten is CreateFootingCommand previous
			? hostResolver(previous.WallSourceName) : null;

		switch (element)
		{
			case WallFoundation strip:
				return LiveReadResult.Read(new FootingStripLive(strip.Pinned, true,
					RevitCreatorSupport.LevelIdOrNull(strip.WallId), wallId, previousWallId,
					doc.GetElement(strip.GetTypeId()) is WallFoundationType foundationType
						? new FamilySymbolInfo(foundationType.Name, foundationType.FamilyName)
						: null));
			// A pad now targeted as a strip is still read, marked not-a-strip and with no level or
			// type, so the mismatch can be handled downstream.
			case FamilyInstance pad when RevitPointPlacement.IsKindOf(pad, ReverseFamilyKind.Footing):
				return LiveReadResult.Read(new FootingStripLive(pad.Pinned, false,
					null, wallId, previousWallId, null));
			default:
				return LiveReadResult.Unread(UpdateOutcome.Unreadable);
		}
	}

	/// <summary>
	/// Updates a strip footing in place — only its type is written here.
	/// </summary>
	public bool WriteInPlace(Document doc, WallFoundation strip, CreateFootingCommand target,
		IReadOnlyList<ElementField> fields)
	{
		// Only SymbolFields is written here. Any other listed field is accepted without a write
		// and still reported as written.
		var applied = !fields.Contains(ElementField.SymbolFields) || RetypeStrip(doc, strip, target);
		_log.Debug("forward apply: strip footing ElementId={Id} ({Name}) {Fields} in place: {Outcome}",
			strip.Id.Value, target.SourceName, string.Join(", ", fields.Select(ElementUpdatePlan.FieldName)),
			applied ? "written" : "refused");
		return applied;
	}

	/// <summary>
	/// Retypes a wall foundation onto the authored type — the strip's size facts live on its
	/// WallFoundationType only.
	/// </summary>
	private static bool RetypeStrip(Document doc, WallFoundation strip, CreateFootingCommand target)
	{
		var foundationType = RevitCreatorSupport.ResolveWallFoundationType(
			doc, target.Family.Value, target.TypeName.Value, out _, out _);
		if (foundationType is null)
			return false;

		// There is no catch here, so an exception from ChangeTypeId reaches the caller, with the
		// transaction still disposed.
		var tx = RevitDocumentWriteGuard.NewTransaction(doc,
			FennoRaTransactionName.For(TransactionOp.Modify, Noun, target.SourceName));
		try
		{
			tx.Start();
			RevitInPlaceWrite.Suppress(tx);
			strip.ChangeTypeId(foundationType.Id);
			// The type id is read back before committing. If ChangeTypeId left the old type in
			// place, Commit is never called and the finally disposes the started transaction
			// uncommitted.
			return strip.GetTypeId() == foundationType.Id
				&& tx.Commit() == TransactionStatus.Committed;
		}
		finally
		{
			tx.Dispose();
		}
	}

	/// <summary>Resolves the authored pad type by name, activated; null when no structural family is loaded at all.</summary>
	private FamilySymbol? ResolvePadSymbol(Document doc, CreateFootingCommand target) =>
		ResolvePad(doc, target, out _, out _, out var pendingMint, out var sizeSubstitution) is { } symbol
			? RevitCreatorSupport.MintAndActivate(doc, symbol, pendingMint,
				new RevitCreatorSupport.StructuralSizeReport(_inapplicableIntents, target.SourceName,
					"structural foundation", sizeSubstitution), _log,
				$"footing {target.SourceName}")
			: null;

	private FamilySymbol? ResolvePad(Document doc, CreateFootingCommand command,
		out bool usedBlindFallback, out bool diverged, out RevitCreatorSupport.PendingSymbolMint? pendingMint,
		out SymbolSizeSubstitution? sizeSubstitution)
	{
		var byName = command.Authority != TypeAuthority.Preview;
		var symbol = Resolve(byName, out usedBlindFallback, out diverged, out pendingMint, out var primarySize);
		// A diverged name-scoped resolution for a preferred or inferred type re-resolves name-free,
		// binding the foundation family's own type.
		if (diverged && command.Authority is TypeAuthority.Preferred or TypeAuthority.Inferred)
			symbol = Resolve(false, out usedBlindFallback, out diverged, out pendingMint, out primarySize);
		// The size substitution comes from whichever resolution ran last.
		sizeSubstitution = StructuralFamilyFit.PadSizeRow(primarySize);
		return symbol;

		FamilySymbol? Resolve(bool resolveByName, out bool blind, out bool missed,
			out RevitCreatorSupport.PendingSymbolMint? mint, out SymbolSizeSubstitution? size) =>
			RevitCreatorSupport.ResolveStructuralSymbol(doc, BuiltInCategory.OST_StructuralFoundation,
				resolveByName ? command.Family.Value : "", resolveByName ? command.TypeName.Value : "",
				command.WidthMeters, command.LengthMeters, _log, $"footing {command.SourceName}", out blind,
				out missed, out mint, out size,
				requestedDepthM: command.DepthMeters > 0d ? command.DepthMeters : null);
	}

	/// <summary>
	/// Reports the decided finding, if any, and returns the decided wait result.
	/// </summary>
	private CreateResult Wait((CreateResult Result, InapplicableIntent? Finding) decided)
	{
		// A decision with no finding returns its result without reporting anything.
		if (decided.Finding is not null)
			_inapplicableIntents?.Report(decided.Finding);
		return decided.Result;
	}

	/// <summary>Apply one pile intent within the active document; deferred when no document is set.</summary>
	public CreateResult CreatePile(CreatePileCommand command, Func<string, long?>? hostResolver = null)
	{
		ArgumentNullException.ThrowIfNull(command);
		var doc = _activeDocument;
		if (doc is null)
		{
			_log.Warning("forward apply: no active document; deferring pile {Pile}", command.SourceName);
			return CreateResult.Deferred;
		}

		// A pile waits for its cap: the gate holds it until the cap binds to a FamilyInstance
		// with the nested foundation elements the gate asks for.
		if (CheckPileCapGate(doc, command, hostResolver) is { } capHold)
			return capHold;

		var level = RevitCreatorSupport.ResolveNearestLevel(doc, command.LevelElevationMeters, command.LevelName);
		if (level is null)
		{
			_log.Warning("forward apply: no Level in document; skipping pile {Pile}", command.SourceName);
			return CreateResult.Failed;
		}

		// The pile section is reduced to a width and length only so the foundation symbol can be
		// size-matched.
		var (width, length) = command.Section.ToRectangular();
		var symbol = RevitCreatorSupport.ResolveStructuralSymbol(doc, BuiltInCategory.OST_StructuralFoundation,
			command.Family.Value, command.TypeName.Value, width, length, _log,
			$"pile {command.SourceName}", out _, out var diverged, out var pendingMint,
			out var sizeSubstitution);
		// Unmatched reference: the family-scoped name missed or nothing resolved — the pile waits
		// for the authored family instead of being placed on another type.
		if (diverged || symbol is null)
		{
			var hasEntry = !command.Family.IsEmpty && RevitCreatorSupport.FamilySymbolsOf(doc)
				.Any(loaded => loaded.Family.Name == command.Family.Value);
			return Wait(LibraryFamilyMiss.Decide(command, hasEntry,
				(CreateResult.DeferredNeedsUserInput,
					StructuralSymbolResolution.MissingFamilyIntent(
						command.SourceName, command.Family, command.TypeName, "(no pile placed)"))));
		}

		return PlacePile(doc, command, level, symbol, pendingMint, sizeSubstitution);
	}

	/// <summary>
	/// The pile-cap gate: the cap the pile names is read as unresolved, a family instance, or
	/// not a family, together with its nested foundation count; the gate decides whether the
	/// pile waits (null = gate open).
	/// </summary>
	private CreateResult? CheckPileCapGate(Document doc, CreatePileCommand command,
		Func<string, long?>? hostResolver)
	{
		// An empty cap name, a missing resolver, or an id with no element all read as Unresolved.
		var host = command.CapSourceName.Length > 0
			&& hostResolver?.Invoke(command.CapSourceName) is { } capId
				? doc.GetElement(new ElementId(capId))
				: null;
		var capReading = host switch
		{
			null => PileCapReading.Unresolved,
			FamilyInstance => PileCapReading.Bound,
			_ => PileCapReading.NotAFamily
		};
		// Nested foundations are counted only when the cap is a family instance; any other reading
		// passes zero.
		var nestedColumns = host is FamilyInstance cap ? NestedFoundationCount(doc, cap) : 0;

		if (PileCreateGate.Hold(command, capReading, nestedColumns) is not { } hold)
			return null;
		_log.Debug("forward apply: pile {Pile} waits (cap '{Cap}' {Reading}, {Nested} nested foundation(s))",
			command.SourceName, command.CapSourceName, capReading, nestedColumns);
		if (hold.Finding is not null)
			_inapplicableIntents?.Report(hold.Finding);
		return hold.Wait;
	}

	private CreateResult PlacePile(
		Document doc, CreatePileCommand command, Level level, FamilySymbol symbol,
		RevitCreatorSupport.PendingSymbolMint? pendingMint, SymbolSizeSubstitution? sizeSubstitution)
	{
		// The pile is placed at its top point, and its length is applied afterwards through
		// SetPileLength.
		var top = StructuralPlacement.Point(command.TopXMeters, command.TopYMeters, command.TopZMeters);
		try
		{
			FamilyInstance pile;
			using (var tx = RevitDocumentWriteGuard.NewTransaction(doc, FennoRaTransactionName.For(TransactionOp.Create, PileNoun, command.SourceName)))
			{
				tx.Start();
				RevitInPlaceWrite.Suppress(tx);
				// A pending type is minted here, inside the committing transaction.
				var sizeReport = new RevitCreatorSupport.StructuralSizeReport(_inapplicableIntents, command.SourceName,
					"pile", sizeSubstitution);
				var activeSymbol = RevitCreatorSupport.MintAndActivate(
					doc, symbol, pendingMint, in sizeReport, _log, $"pile {command.SourceName}");
				pile = doc.Create.NewFamilyInstance(
					new XYZ(top.X, top.Y, top.Z), activeSymbol, level, StructuralType.Footing);
				// Every pile is stamped IfcPile, whatever its symbol's own classification.
				RevitIfcExportClass.Stamp(pile, "IfcPile");
				SetPileLength(pile, command);
				if (tx.Commit() != TransactionStatus.Committed)
				{
					_log.Warning("forward apply: pile {Pile} not committed", command.SourceName);
					return CreateResult.Failed;
				}
			}
			_inapplicableIntents?.ReportClean(command.SourceName, "family_type");
			// Reaching this point means the cap gate passed, so any earlier cap_id finding is
			// cleared along with the type finding.
			_inapplicableIntents?.ReportClean(command.SourceName, "cap_id");
			_hostTypePicks?.Placed(command, command.Authority, pile.Symbol.Family.Name, pile.Symbol.Name,
				RevitMintedTypeStamp.IsMintedByFennoRa(pile.Symbol), pile.Id.Value);
			return CreateResult.Ok(pile.Id.Value);
		}
		catch (Exception ex)
		{
			_log.Error(ex, "forward apply: pile creation failed for {Pile}", command.SourceName);
			return CreateResult.Failed;
		}
	}

	/// <summary>
	/// Counts the structural-foundation family instances nested in a pile cap through its
	/// <c>GetSubComponentIds()</c>.
	/// </summary>
	internal static int NestedFoundationCount(Document doc, FamilyInstance cap) =>
		cap.GetSubComponentIds().Select(doc.GetElement).OfType<FamilyInstance>()
			.Count(part => RevitTrackedFieldReader.CategoryOf(part) == BuiltInCategory.OST_StructuralFoundation);

	/// <summary>
	/// Writes the authored pile length to the family's "Pile Length" or "Length" instance
	/// parameter when present and writable; otherwise the pile keeps its type's length and a
	/// finding is reported.
	/// </summary>
	private void SetPileLength(FamilyInstance pile, CreatePileCommand command)
	{
		// A zero or negative authored length writes nothing and reports nothing, so the type's
		// length stands.
		if (command.LengthMeters <= 0)
			return;
		// "Length" is tried only when "Pile Length" is absent. A read-only or non-double "Pile
		// Length" does not fall through to "Length"; it takes the finding path.
		var length = pile.LookupParameter("Pile Length") ?? pile.LookupParameter("Length");
		if (length is not null && !length.IsReadOnly && length.StorageType == StorageType.Double)
		{
			// Revit stores lengths in internal feet, so 12 m is written as about 39.37 ft.
			length.Set(RevitLengthUnits.ToFeet(command.LengthMeters));
			_inapplicableIntents?.ReportClean(command.SourceName, "length");
			return;
		}
		_log.Information("forward apply: pile {Pile} family states its length by type; the authored {Length} m is not written",
			command.SourceName, command.LengthMeters);
		_inapplicableIntents?.Report(new InapplicableIntent(
			command.SourceName, "length",
			$"{command.LengthMeters} m", "(the family type's length)",
			"this pile family has no writable instance length parameter (\"Pile Length\" or \"Length\"),"
			+ " so the pile keeps its type's length; pick a type of the authored length or a family with an instance length parameter",
			"medium"));
	}
}
