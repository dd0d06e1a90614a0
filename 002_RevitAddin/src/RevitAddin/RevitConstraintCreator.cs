using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RevitAddin;

/// <summary>
/// Places a governed relation the design has asked for as a NATIVE Revit object, and takes it away
/// again when the relation leaves.
///
/// A relation between two walls is placed as a locked linear dimension between the walls' faces. A
/// relation that has no such form - any kind other than a wall pair, or walls that cannot be
/// dimensioned - is held out as a finding.
///
/// FennoRa places a lock only between elements it may write, and records its ownership evidence in
/// the dimension's own extensible storage. A dimension a person pins or annotates is kept as advice
/// and is not removed by the design; a changed configuration of a dimension it placed is refused when
/// the evidence is read back.
/// </summary>
public sealed class RevitConstraintCreator {
	/// <summary>
	/// The ownership-evidence schema, registered vendor <c>FennoRa</c>. Its GUID is fixed for the life
	/// of the product: retiring it would orphan every relation constraint already authored.
	/// </summary>
	internal static readonly Guid SchemaGuid =
		new("b2eac81a-ed32-4893-8f71-9b0cf364a012");

	/// <summary>String field holding the relation's JSON identity.</summary>
	private const string DataField = "Identity";

	/// <summary>
	/// Evidence is accepted at this version and the one before it. The fingerprint is recomputed
	/// with the recipe of the stored version, so raising this number leaves older dimensions
	/// readable only if ConstraintFingerprint keeps their recipe.
	/// </summary>
	private const int IdentityVersion = 2;

	/// <summary>
	/// Used only when reading. Writing uses the default serializer, and the Identity property names
	/// match, so a member added on write without a matching property would refuse every read.
	/// </summary>
	private static readonly System.Text.Json.JsonSerializerOptions IdentityJson = new() {
		// Identity is read back fail-closed; an unknown member must not be silently ignored.
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
	};

	/// <summary>The ownership evidence carried by one native constraint.</summary>
	[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
	private sealed record Identity(
		[property: System.Text.Json.Serialization.JsonPropertyName("version")]
		int Version,
		[property: System.Text.Json.Serialization.JsonPropertyName("unique_id")]
		string UniqueId,
		[property: System.Text.Json.Serialization.JsonPropertyName("kind")]
		string Kind,
		[property: System.Text.Json.Serialization.JsonPropertyName("sources")]
		string[] Sources,
		[property: System.Text.Json.Serialization.JsonPropertyName("members")]
		string[] Members,
		[property: System.Text.Json.Serialization.JsonPropertyName("references")]
		string[] References,
		[property: System.Text.Json.Serialization.JsonPropertyName("view_unique_id")]
		string ViewUniqueId,
		[property: System.Text.Json.Serialization.JsonPropertyName("protected_fingerprint")]
		string ProtectedFingerprint);

	private readonly Serilog.ILogger _log;
	private readonly RevitElementCreator? _creator;
	private readonly Core.IInapplicableIntentSink? _findings;

	public RevitConstraintCreator(
		Serilog.ILogger log, RevitElementCreator? creator = null,
		Core.IInapplicableIntentSink? findings = null) {
		ArgumentNullException.ThrowIfNull(log);
		_log = log;
		_creator = creator;
		_findings = findings;
	}

	/// <summary>
	/// Reconciles relation constraints against the design after the design's own changes.
	///
	/// Every native constraint FennoRa carries is checked against a live, authorized relation. Those
	/// that left the design are removed; those whose relation is missing are placed; the rest are read
	/// back and confirmed. A native object whose ownership evidence does not read back is a
	/// contradiction of its identity, and nothing is deleted in its place.
	/// </summary>
	internal void Reconcile(
		Document document, Core.ConstraintLedger ledger, Core.GovernedRelations relations,
		Func<string, long?> resolveSource, Func<long, bool> mayWrite) {
		ArgumentNullException.ThrowIfNull(ledger);
		ArgumentNullException.ThrowIfNull(relations);

		// A relation is only as known as its members: one whose members could not be read would look
		// absent here and be deleted, so it holds the whole reconciliation.
		if (relations.HeldOut.Count > 0) {
			throw new InvalidOperationException(
				"A governed native relation could not be read completely.");
		}

		// The evidence already in the document is seeded first, so a constraint placed on an earlier
		// run is known before anything could place it again.
		SeedLedger(document, ledger, resolveSource, _findings);

		// Absent relations are retracted only when the design allows it. Otherwise their
		// constraints stay in the ledger.
		if (relations.MayRetract) {
			foreach (var plan in ledger.ClearAbsent(relations.Keys)) {
				// This clears a finding keyed the same way as FindingField, first member and last
				// member.
				_findings?.ReportClean(
					plan.Members[0],
					$"relation_constraint.{plan.Members[^1]}");
			}
		}
		var viewByLevel = PlanViewsByLevel(document);

		foreach (var plan in relations.Plans) {
			if (!ledger.RequiresCreation(plan.Key)) {
				continue;
			}
			// No other kind yet has a form this can place: the finding advises until the relation is
			// no longer asked for.
			if (plan.Kind != "wall_pair") {
				HoldUnformable(ledger, plan, $"FennoRa places no native lock for a {plan.Kind} relation yet");
				continue;
			}
			var members = plan.Members
				.Select(source => resolveSource(source) is { } id
					? document.GetElement(new ElementId(id)) : null)
				.OfType<Element>().ToArray();
			// A missing binding defers rather than holds, so the plan is retried on a later run.
			if (members.Length != plan.Members.Count) {
				_log.Debug(
					"[constraint] deferred {Kind} [{Members}]: a member is not bound yet",
					plan.Kind, string.Join(",", plan.Members));
				continue;
			}
			// Every member must be writable by automation.
			if (members.Any(member => !mayWrite(member.Id.Value))) {
				HoldUnformable(ledger, plan, "a member is an element FennoRa may not write");
				continue;
			}
			// A level with no non-template floor plan passes a null view, which becomes an
			// unformable finding rather than an error.
			var outcome = TryCreate(document, plan, members, mayWrite,
				viewByLevel.GetValueOrDefault(members[0].LevelId.Value));
			if (outcome.Id is { } id) {
				ledger.RecordConstraint(id, plan);
			} else if (outcome.Unformable is { } reason) {
				HoldUnformable(ledger, plan, reason);
			}
		}

		// Anything whose relation is no longer wanted is removed. A person-changed constraint is kept
		// as advice and the design does not re-place it.
		foreach (var (id, plan) in ledger.InWriteScope()) {
			if (!relations.ShouldDelete(plan)) {
				continue;
			}
			// Delete returns false for a person-adopted dimension, so the ledger keeps it and it
			// is not placed again.
			if (Delete(document, id, mayWrite)) {
				ledger.Forget(id);
			}
		}
	}

	/// <summary>
	/// What a person has changed about a dimension that is still a governed relation constraint, or
	/// <c>null</c> when it is exactly what FennoRa placed.
	///
	/// Its pin state is Revit's own ordinary-use mechanism for protecting an object, and FennoRa
	/// preserves it like every other local pin. A prefix, suffix, above or below note, or a value
	/// override, is text Revit draws on the dimension, so it is something a person set deliberately.
	/// </summary>
	internal static string? PersonAdoption(Dimension dimension) {
		var changes = new List<string>();
		if (dimension.Pinned) {
			changes.Add("pinned it");
		}
		foreach (var (label, note) in new[] {
			("prefix", dimension.Prefix),
			("suffix", dimension.Suffix),
			("above note", dimension.Above),
			("below note", dimension.Below),
			("value override", dimension.ValueOverride),
		}) {
			if (!string.IsNullOrEmpty(note)) {
				changes.Add($"set its {label} to '{note}'");
			}
		}
		// For a pinned dimension with the prefix "A", this gives "pinned it, set its prefix to
		// 'A'".
		return changes.Count == 0 ? null : string.Join(", ", changes);
	}

	/// <summary>
	/// Creates the native object for one relation: a locked linear dimension between the members' first
	/// faces, recorded as this application's own, hosted on <paramref name="view"/>.
	///
	/// Returns the placed constraint's element id, or <c>null</c> when none was placed.
	/// </summary>
	public long? Create(
		Document document, Core.ConstraintPlan plan,
		IReadOnlyList<Element> members, Func<long, bool> mayWrite, ViewPlan view) =>
		TryCreate(document, plan, members, mayWrite, view).Id;

	/// <summary>
	/// Keyed on the last member, with the first member as the subject, as in Reconcile and Delete.
	/// </summary>
	private static string FindingField(Core.ConstraintPlan plan) =>
		"relation_constraint." + plan.Members[^1];

	private void HoldUnformable(
		Core.ConstraintLedger ledger, Core.ConstraintPlan plan, string reason) {
		// A plan that is already held returns false, so the warning and the finding are raised
		// once per hold.
		if (!ledger.HoldUnformable(plan)) {
			return;
		}
		var members = string.Join(",", plan.Members);
		_log.Warning(
			"[constraint] held {Kind} [{Members}]: no native lock ({Reason})",
			plan.Kind, members, reason);
		_findings?.Report(new Core.InapplicableIntent(
			plan.Members[0], FindingField(plan),
			"native lock", "not placed",
			$"the relation between {members} has no native lock in Revit ({reason}); the elements "
			+ "are placed as designed without it. FennoRa does not retry it, even after the "
			+ "elements change in Revit, until the relation leaves and re-enters the design"));
	}

	private WallPairLock TryCreate(
		Document document, Core.ConstraintPlan plan,
		IReadOnlyList<Element> members, Func<long, bool> mayWrite, ViewPlan view) {
		ArgumentNullException.ThrowIfNull(document);
		ArgumentNullException.ThrowIfNull(plan);
		ArgumentNullException.ThrowIfNull(members);

		// A vanished member gives neither an id nor a reason, so the plan is not recorded or held.
		// Reconcile will try it again on a later run.
		if (members.Any(member => !member.IsValidObject)) {
			_log.Information(
				"[constraint] {Kind} [{Members}]: a member is gone; no constraint",
				plan.Kind, string.Join(",", plan.Members));
			return new WallPairLock(null, null);
		}
		// Reconcile has already held unwritable plans, so this only throws for direct callers of
		// Create or when authority changes between the checks.
		RequireMemberAuthority(members, mayWrite);
		if (plan.Kind != "wall_pair" || members.Count != 2
			|| members[0] is not Wall a || members[1] is not Wall b) {
			return WallPairLock.CannotForm("a wall-pair lock needs exactly two walls");
		}

		var preservation = _creator?.Preservation
			?? new RevitNativePreservation(document, true);
		return preservation.Execute(
			Core.FennoRaTransactionName.For(
				Core.TransactionOp.RelationConstraint, "Qualify relation constraint"),
			() => {
				// The observation is taken before the dimension exists. It is enlisted only after
				// the locked dimension reads back with two references.
				var observation = preservation.CaptureMetadataObservation(members, new HashSet<Guid>());
				var result = CreateWallPairDimension(document, plan, a, b, view, preservation);
				if (result.Id is not { } id) {
					return result;
				}
				var dimension = document.GetElement(new ElementId(id)) as Dimension;
				// A result that carries an id but no locked, two-reference dimension is treated as
				// an inconsistency, not as an unformable relation.
				if (dimension is not { IsLocked: true } || dimension.References.Size != 2) {
					throw new InvalidOperationException(
						"The intended locked dimension did not read back.");
				}
				preservation.RecordCreated(id);
				preservation.Enlist(observation);
				return result;
			},
			result => result.Id is >= 0,
			reason => throw new InvalidOperationException(
				"The relation constraint was refused: " + reason));
	}

	/// <summary>
	/// Removes a constraint this creator placed, only while every element it relates may be written
	/// by automation; a person's own objects are never deleted.
	///
	/// Returns <c>true</c> when the element is gone (or already was). A dimension a person has pinned
	/// or put a note on is the deliberate exception: it is kept and reported as advice rather than
	/// deleted, because deleting it would destroy what the person did.
	/// </summary>
	public bool Delete(Document document, long elementId, Func<long, bool> mayWrite) {
		ArgumentNullException.ThrowIfNull(document);
		ArgumentNullException.ThrowIfNull(mayWrite);

		var id = new ElementId(elementId);
		var element = document.GetElement(id);
		if (element is null) {
			return true;
		}
		var preservation = _creator?.Preservation
			?? new RevitNativePreservation(document, true);
		// The evidence is read before anything else. Broken evidence throws, and nothing is
		// deleted. Adoption is tolerated here so a pinned or annotated dimension still reads and
		// can be kept below.
		var identity = ReadIdentity(
			document, element, preservation, tolerateAdoption: true);
		// ReadIdentity has already required exactly two sources, so indexes 0 and 1 exist. The
		// field name matches FindingField, because Sources[1] is the last member of a two-member
		// plan.
		if (element is Dimension adopted && PersonAdoption(adopted) is { } changes) {
			_log.Information(
				"[constraint] kept {Id} for [{Members}]: a person {Change}",
				elementId, string.Join(",", identity.Sources), changes);
			_findings?.Report(new Core.InapplicableIntent(
				identity.Sources[0],
				"relation_constraint." + identity.Sources[1],
				"removed with its relation", "kept",
				$"the design no longer relates {identity.Sources[0]} and {identity.Sources[1]}, but a person {changes} on "
				+ $"the locked dimension {elementId} FennoRa placed between them, so it is kept; delete it in Revit to release them"));
			return false;
		}
		// ReadIdentity proved both member ids resolve to walls, so no entry here is null.
		var members = identity.Members.Select(uid => document.GetElement(uid)).ToArray();
		RequireMemberAuthority(members, mayWrite);
		return preservation.Execute(
			Core.FennoRaTransactionName.For(
				Core.TransactionOp.DeleteRelationConstraint, "Relation constraint"),
			() => {
				var observation = preservation.CaptureMetadataObservation(members, new HashSet<Guid>());
				using var tx = RevitDocumentWriteGuard.NewTransaction(
					document, Core.FennoRaTransactionName.For(
						Core.TransactionOp.DeleteRelationConstraint, "Lock Constraint"));
				if (tx.Start() != TransactionStatus.Started) {
					throw new InvalidOperationException("The constraint deletion did not start.");
				}
				SuppressFailures(tx);
				// Document.Delete also returns the ids of dependents it removed. Any id besides
				// this one aborts before commit, and disposing the uncommitted transaction
				// discards the deletion.
				if (document.Delete(id).Any(removedId => removedId != id)) {
					throw new InvalidOperationException(
						"Deleting the constraint would also delete attached native work.");
				}
				// A commit alone is not trusted. The element must also be gone afterwards.
				if (tx.Commit() != TransactionStatus.Committed
					|| document.GetElement(id) is not null) {
					throw new InvalidOperationException("The constraint deletion did not complete.");
				}
				preservation.RecordDeleted([elementId]);
				preservation.Enlist(observation);
				return true;
			}, result => result,
			reason => throw new InvalidOperationException(
				"The constraint deletion was refused: " + reason));
	}

	/// <summary>
	/// Seeds the ledger from the dimensions in the document that carry this application's ownership
	/// evidence, and revokes owned constraints that are gone.
	///
	/// Evidence that does not read back, a relation claimed twice, or a member that no longer matches
	/// its source binding refuses the whole model.
	/// </summary>
	internal static void SeedLedger(
		Document document, Core.ConstraintLedger ledger, Func<string, long?> resolveSource,
		Core.IInapplicableIntentSink? findings = null) {
		ArgumentNullException.ThrowIfNull(resolveSource);

		var seeded = new List<(long Id, Core.ConstraintPlan Plan, string[] ForeignSchemas)>();
		// Two dimensions claiming the same relation leave the design with no single object to
		// maintain, so the model is refused rather than guessing which of them is its own.
		var claimed = new HashSet<string>(StringComparer.Ordinal);
		var existing = new RevitNativePreservation(document, false);
		using (var dimensions = new FilteredElementCollector(document).OfClass(typeof(Dimension))) {
			foreach (var dimension in dimensions.Cast<Dimension>()) {
				// Identity is the schema entity. A constraint without it is not this application's
				// evidence by position or appearance; it is left as ordinary native work.
				if (!dimension.GetEntitySchemaGuids().Contains(SchemaGuid)) {
					continue;
				}
				// A dimension that also carries a person's own storage is still read, and is kept out
				// of the write scope below.
				var foreignSchemas = ForeignSchemaNames(dimension);
				var identity = ReadIdentity(
					document, dimension, existing, tolerateAdoption: true,
					tolerateForeignStorage: foreignSchemas.Length > 0);
				var plan = new Core.ConstraintPlan(identity.Kind, identity.Sources);
				// Two dimensions claiming the same relation key refuse the model here.
				if (!claimed.Add(plan.Key)) {
					throw new InvalidOperationException(
						"Native relation ownership is duplicated.");
				}
				// Sources and Members are index-aligned, because WriteIdentity stores plan.Members
				// beside the walls in the same order. A source that no longer resolves yields
				// null, which never equals an id, so it refuses the model.
				for (var index = 0; index < identity.Sources.Length; index++) {
					if (resolveSource(identity.Sources[index]) != document.GetElement(identity.Members[index]).Id.Value) {
						throw new InvalidOperationException(
							"A native relation member no longer matches its source binding.");
					}
				}
				seeded.Add((dimension.Id.Value, plan, foreignSchemas));
			}
		}
		var seededIds = seeded.Select(item => item.Id).ToHashSet();

		// The ledger is not touched until every dimension has been read. A refusal while reading
		// leaves the ledger as it was.
		foreach (var (id, plan) in ledger.Owned()) {
			if (seededIds.Contains(id)) {
				continue;
			}
			// An owned constraint that still exists without its evidence is a contradiction; one
			// that is gone is revoked.
			if (document.GetElement(new ElementId(id)) is not null) {
				throw new InvalidOperationException(
					"A native relation lost its ownership evidence.");
			}
			// The relation is marked for revocation before its id is forgotten, so the ledger
			// still knows the key while it is pending.
			ledger.MarkPendingRevoke(plan.Key);
			ledger.Forget(id);
		}
		// Seeded constraints are recorded only after stale owned ids are revoked, so a reused id
		// is not forgotten right after being recorded.
		foreach (var item in seeded) {
			RecordSeeded(ledger, item.Id, item.Plan, item.ForeignSchemas, findings);
		}
	}

	/// <summary>
	/// A constraint carrying a person's own evidence is held as advice, not work: the design does not
	/// re-place or remove it, and the owner is told why instead of being told nothing.
	/// </summary>
	private static void RecordSeeded(
		Core.ConstraintLedger ledger, long id, Core.ConstraintPlan plan, string[] foreignSchemas,
		Core.IInapplicableIntentSink? findings) {
		if (foreignSchemas.Length == 0) {
			ledger.RecordConstraint(id, plan);
			return;
		}
		ledger.KeepOutOfWriteScope(id, plan);
		findings?.Report(Core.ForeignTaggedConstraint.Finding(
			id, plan.Members, foreignSchemas));
	}

	/// <summary>
	/// Names the schemas a person's evidence sits under, by their own names where they have one: that
	/// is what lets the owner find what overlapped the constraint, which a bare identifier does not.
	/// </summary>
	private static string[] ForeignSchemaNames(Element element) =>
		RevitReplacementProtection.ForeignStorageSchemaIds(element)
			.Select(id => {
				var schema = Schema.Lookup(id);
				// A schema not loaded in this session has no name to show, so its GUID is shown in
				// the hyphenated "D" form.
				return schema is null ? id.ToString("D") : $"{schema.SchemaName} ({id:D})";
			})
			.ToArray();

	// ----- internals -------------------------------------------------------

	// A relation constraint's ownership evidence records the relation kind and the members' source
	// bindings beside the native constraint identity. Seeding requires both: identity evidence is the
	// discriminator, while bindings prove the retained dimension still constrains those elements.

	/// <summary>
	/// The outcome of placing one relation: the placed dimension's id, or why none could be formed.
	/// </summary>
	private sealed record WallPairLock(long? Id, string? Unformable) {
		/// <summary>A result that made no native object, and why.</summary>
		internal static WallPairLock CannotForm(string reason) =>
			new(Id: null, Unformable: reason);
	}

	private static void RequireMemberAuthority(
		IEnumerable<Element> members, Func<long, bool> mayWrite) {
		ArgumentNullException.ThrowIfNull(mayWrite);
		if (members.Any(member => !mayWrite(member.Id.Value))) {
			throw new InvalidOperationException(
				"A relation member is not currently authorized for native automation.");
		}
	}

	private WallPairLock CreateWallPairDimension(
		Document document, Core.ConstraintPlan plan, Wall a, Wall b, ViewPlan view,
		RevitNativePreservation preservation) {
		if (a.Location is not LocationCurve { Curve: Line ca }
			|| b.Location is not LocationCurve { Curve: Line cb }) {
			return WallPairLock.CannotForm("only straight walls form a dimensionable bay");
		}
		// Only parallel walls can be spanned by one linear dimension between their faces.
		if (!Core.WallPairBay.AreParallel(
				new Core.PointXY(ca.Direction.X, ca.Direction.Y),
				new Core.PointXY(cb.Direction.X, cb.Direction.Y))) {
			return WallPairLock.CannotForm(
				"the walls are not parallel, so no locked dimension can span them");
		}

		var faceA = FirstFaceReference(a);
		var faceB = FirstFaceReference(b);
		if (faceA is null || faceB is null || view is null) {
			_log.Information(
				"[constraint] wall-pair {Members}: no dimensionable refs/view (refA={A} refB={B} view={V})",
				string.Join(",", plan.Members), faceA is not null, faceB is not null, view is not null);
			return WallPairLock.CannotForm(
				view is null ? "the walls' level has no floor plan to hold the dimension"
					: "a wall exposes no face to dimension");
		}
		// A mismatched view is a caller error and throws rather than being held. Only the first
		// wall's level is compared.
		if (!view.Document.Equals(document) || view.IsTemplate
			|| view.GenLevel?.Id != a.LevelId) {
			throw new InvalidOperationException(
				"The selected plan view does not match the constrained level.");
		}

		// The dimension line runs between the midpoints of the two location lines. For walls at
		// y=0 and y=10 whose midpoints share x=5, it runs from (5,0) to (5,10).
		var pa = ca.Evaluate(0.5, normalized: true);
		var pb = cb.Evaluate(0.5, normalized: true);
		// The tolerance is in Revit's internal length units. Coincident midpoints cannot define a
		// line.
		if (pa.DistanceTo(pb) < 1e-6) {
			return WallPairLock.CannotForm("both members sit at one location");
		}
		var dimensionLine = Line.CreateBound(pa, pb);
		var references = new ReferenceArray();
		references.Append(faceA);
		references.Append(faceB);

		// Failures other than warnings are collected while the transaction runs, so a rollback can
		// say why the lock was refused.
		var refusals = new List<string>();
		using var tx = RevitDocumentWriteGuard.NewTransaction(
			document, Core.FennoRaTransactionName.For(
				Core.TransactionOp.RelationConstraint, "Wall-Pair Lock"));
		if (tx.Start() != TransactionStatus.Started) {
			throw new InvalidOperationException("The constraint creation did not start.");
		}
		// Severity is compared as text, so only exactly "Warning" is let through.
		SuppressFailures(tx, failure => {
			// Warnings do not refuse the lock.
			if (failure.Severity != "Warning") {
				refusals.Add(failure.Description);
			}
		});

		Dimension dimension;
		try {
			// The transaction is rolled back before returning, so nothing from this attempt stays
			// in the document.
			dimension = document.Create.NewDimension(view, dimensionLine, references);
		} catch (Autodesk.Revit.Exceptions.ApplicationException exception) {
			// Revit raises when the references cannot be dimensioned; that is a fact about the
			// geometry, not a fault that should throw away the material already placed.
			tx.RollBack();
			return WallPairLock.CannotForm("Revit cannot dimension the references: " + exception.Message);
		}
		// The lock and its ownership identity are written in the same transaction.
		dimension.IsLocked = true;
		document.Regenerate();
		var identity = WriteIdentity(document, dimension, plan, a, b, preservation);
		var status = tx.Commit();
		// A rollback that collected non-warning failures is a geometric refusal and is held as a
		// finding. A rollback with no failure collected is unexplained and throws.
		if (status == TransactionStatus.RolledBack && refusals.Count > 0) {
			return WallPairLock.CannotForm(
				"Revit rolled the lock back: " + string.Join("; ", refusals.Distinct()));
		}
		if (status != TransactionStatus.Committed) {
			throw new InvalidOperationException("The native constraint creation did not commit.");
		}
		// After commit the evidence is validated again and must equal, character for character,
		// the JSON written inside the transaction.
		ReadIdentity(document, dimension, preservation);
		if (dimension.GetEntity(Schema.Lookup(SchemaGuid)).Get<string>(DataField) != identity) {
			throw new InvalidOperationException(
				"The committed native constraint identity differs from the intended identity.");
		}
		_log.Debug(
			"[constraint] created locked wall-pair dimension {Id} for [{Members}]",
			dimension.Id.Value, string.Join(",", plan.Members));
		return new WallPairLock(dimension.Id.Value, null);
	}

	/// <summary>
	/// A reference to the first exterior side face of a wall, to dimension between.
	/// </summary>
	private static Reference? FirstFaceReference(Wall wall) {
		// Only exterior side faces are considered. A null or empty list means the wall offers
		// nothing to dimension.
		var sides = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
		return sides is { Count: > 0 } ? sides[0] : null;
	}

	/// <summary>
	/// The non-template floor plans a dimension may be hosted on, keyed by the element id of the level
	/// each is OF - the same value as <see cref="Element.LevelId"/>. The first plan found for a level
	/// is the one kept.
	/// </summary>
	internal static IReadOnlyDictionary<long, ViewPlan> PlanViewsByLevel(
		Document document) {
		var byLevel = new Dictionary<long, ViewPlan>();
		foreach (var plan in RevitCreatorSupport.PlanViewsOf(document)) {
			if (plan.IsTemplate || plan.GenLevel is not { } level) {
				continue;
			}
			// TryAdd keeps the first plan found for a level. Later plans for the same level are
			// ignored.
			byLevel.TryAdd(level.Id.Value, plan);
		}
		return byLevel;
	}

	private static string WriteIdentity(
		Document document, Dimension dimension, Core.ConstraintPlan plan,
		Wall a, Wall b, RevitNativePreservation preservation) {
		var schema = Schema.Lookup(SchemaGuid);
		if (schema is null) {
			// The schema is built on first use in a document. Its name, vendor and field must stay
			// as they are, because the GUID alone identifies it later.
			var builder = new SchemaBuilder(SchemaGuid)
				.SetSchemaName("FennoRaRelationConstraint")
				.SetReadAccessLevel(AccessLevel.Public)
				.SetWriteAccessLevel(AccessLevel.Public)
				.SetVendorId("FennoRa");
			builder.AddSimpleField(DataField, typeof(string));
			schema = builder.Finish();
		}
		// The fingerprint is computed last, over the dimension as it stands before its entity is
		// set. The fingerprint recipe excludes this schema, so writing the entity does not change
		// it.
		var identity = new Identity(
			IdentityVersion, dimension.UniqueId, plan.Kind, [.. plan.Members], [a.UniqueId, b.UniqueId],
			StableReferences(document, dimension), document.GetElement(dimension.OwnerViewId).UniqueId,
			ConstraintFingerprint(preservation, dimension, IdentityVersion));
		var entity = new Entity(schema);
		var json = System.Text.Json.JsonSerializer.Serialize(identity);
		entity.Set(DataField, json);
		dimension.SetEntity(entity);

		// The entity is read back and fully validated before commit. Evidence that would not read
		// back aborts the transaction rather than leaving a dimension with no valid ownership
		// evidence.
		if (dimension.GetEntity(schema).Get<string>(DataField) != json) {
			throw new InvalidOperationException(
				"The native constraint identity did not persist.");
		}
		ReadIdentity(document, dimension, preservation);
		return json;
	}

	/// <summary>The configuration fingerprint FennoRa owns; a changed one is a person's work.</summary>
	private static string ConstraintFingerprint(
		RevitNativePreservation preservation, Dimension dimension, int version) =>
		Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(
			version == IdentityVersion - 1
				? new[] {
					preservation.ReadMetadata(dimension, new HashSet<Guid> { SchemaGuid }, null, null),
					RevitNativePreservation.TypeState(dimension.DimensionType, null, false),
				}
				: new[] {
					preservation.ReadDimensionFollowingItsReferences(dimension, new HashSet<Guid> { SchemaGuid }),
					RevitNativePreservation.TypeState(dimension.DimensionType, null, false),
					// The current version also covers where the dimension lies in plan, so a moved
					// dimension reads as a person's change.
					PlanPosition(dimension),
				}))));

	/// <summary>
	/// Where a linear dimension's own line lies in plan, to rounding noise.
	/// </summary>
	private static string PlanPosition(Dimension dimension) {
		var line = dimension.Curve as Line
			?? throw new InvalidOperationException(
				"A wall-pair lock is a straight dimension.");
		// Rounding to six decimals absorbs noise. For example, 1.23456789 becomes 1.234568. The
		// invariant culture keeps the text identical across locales.
		return FormattableString.Invariant($"{Math.Round(line.Origin.X, 6)},{Math.Round(line.Origin.Y, 6)},{Math.Round(line.Direction.X, 6)},{Math.Round(line.Direction.Y, 6)}");
	}

	/// <summary>
	/// References are sorted ordinally, so the order Revit reports them in does not affect the
	/// stored evidence.
	/// </summary>
	private static string[] StableReferences(Document document, Dimension dimension) =>
		[.. dimension.References.Cast<Reference>()
			.Select(reference => reference.ConvertToStableRepresentation(document))
			.OrderBy(value => value, StringComparer.Ordinal)];

	private static Identity ReadIdentity(
		Document document, Element constraint, RevitNativePreservation preservation,
		bool tolerateAdoption = false, bool tolerateForeignStorage = false) {
		try {
			var schema = Schema.Lookup(SchemaGuid)
				?? throw new InvalidOperationException(
					"The native constraint ownership schema is absent.");
			var entity = constraint.GetEntity(schema);
			// An entity that is not valid leaves identity null, which the checks below refuse.
			var identity = entity.IsValid()
				? System.Text.Json.JsonSerializer.Deserialize<Identity>(entity.Get<string>(DataField), IdentityJson) : null;
			// Every rule here must hold for evidence to count. These rules are the lock, exactly
			// two distinct non-blank sources and wall members, the same owner view, and the same
			// two referenced walls and stable references.
			if (constraint is not (Dimension { IsLocked: true } dimension)
				|| identity is null
				|| !tolerateForeignStorage && RevitReplacementProtection.HasForeignStorage(constraint)
				|| identity.Version is not (IdentityVersion - 1 or IdentityVersion)
				|| identity.UniqueId != constraint.UniqueId
				|| identity.Kind != "wall_pair" || identity.Sources is not { Length: 2 }
				|| identity.Members is not { Length: 2 } || identity.References is not { Length: 2 }
				|| identity.Sources.Any(string.IsNullOrWhiteSpace)
				|| identity.Sources.Distinct(StringComparer.Ordinal).Count() != 2
				|| identity.Members.Any(string.IsNullOrWhiteSpace)
				|| identity.Members.Distinct(StringComparer.Ordinal).Count() != 2
				|| identity.Members.Any(uid => document.GetElement(uid) is not Wall)
				|| document.GetElement(dimension.OwnerViewId)?.UniqueId != identity.ViewUniqueId
				|| dimension.References.Size != 2
				|| !dimension.References.Cast<Reference>()
					.Select(reference => document.GetElement(reference.ElementId)?.UniqueId)
					.OrderBy(uid => uid, StringComparer.Ordinal)
					.SequenceEqual(identity.Members.OrderBy(uid => uid, StringComparer.Ordinal))
				|| !StableReferences(document, dimension)
					.SequenceEqual(identity.References, StringComparer.Ordinal)) {
				throw new InvalidOperationException(
					"The constraint has no matching native identity, lock, or reference authority.");
			}
			// The fingerprint check is skipped in two cases: a person has pinned or annotated the
			// dimension and adoption is tolerated, or foreign storage is tolerated. Otherwise a
			// changed fingerprint means a person altered the configuration.
			if ((!tolerateAdoption || PersonAdoption(dimension) is null)
				&& !tolerateForeignStorage
				&& identity.ProtectedFingerprint != ConstraintFingerprint(preservation, dimension, identity.Version)) {
				throw new InvalidOperationException(
					"The native constraint carries changed protected human data.");
			}
			return identity;
		} catch (Exception exception) when (exception is not InvalidOperationException) {
			throw new InvalidOperationException(
				"The native constraint ownership evidence could not be read.", exception);
		}
	}

	private static void SuppressFailures(
		Autodesk.Revit.DB.Transaction tx, Action<Core.ApplyFailureMessage>? observeEveryFailure = null) {
		var options = tx.GetFailureHandlingOptions();
		options.SetFailuresPreprocessor(new RevitCreatorSupport.SuppressApplyFailures(observeEveryFailure));
		// Failure messages are cleared after a rollback so they do not linger for the next
		// transaction.
		options.SetClearAfterRollback(true);
		tx.SetFailureHandlingOptions(options);
	}
}
