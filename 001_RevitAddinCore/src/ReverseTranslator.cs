using System.Text.Json;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// Pure builders that turn the property-change handler's findings into typed
/// wire items (TypeScript <c>wireItems.ts</c>).
///
/// Empty item lists make no batch (<see cref="BuildHumanEditBatchEvent"/> returns
/// null).
/// </summary>
public static class ReverseTranslator
{
    public const string HumanEditBatchEventType = "HumanEditBatch";
    public const int ReverseEventVersion = 1;

    /// <summary>
    /// Prefix identifying a text edit as DSL-bound.
    /// </summary>
    public const string DslSentinel = "Lanlafen AI: ";

    /// <summary>
    /// The whole changed set as one wire event, or null when nothing changed
    /// (TypeScript <c>buildHumanEditBatchEvent</c>).
    /// </summary>
    public static HumanEditBatchEvent? BuildHumanEditBatchEvent(IReadOnlyList<IHumanEdit> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // An empty list yields null rather than an event with no items, so callers must treat null
        // as "nothing to send".
        if (items.Count == 0) return null;
        // The payload holds this copy, so later changes to the caller's list do not reach the
        // event. Both the null check and the reason builder read the same copy.
        var edits = items.ToArray();
        // A null element is rejected up front rather than surfacing later as a
        // NullReferenceException inside the reason builder.
        foreach (var edit in edits)
            ArgumentNullException.ThrowIfNull(edit, nameof(items));
        return new HumanEditBatchEvent
        {
            Type = HumanEditBatchEventType,
            Version = ReverseEventVersion,
            Actor = "user",
            Reason = BatchReason(edits),
            Payload = new HumanEditBatchPayload { Items = edits },
        };
    }

    /// <summary>
    /// The distinct element keys a batch's items edit
    /// (TypeScript <c>elementKeysOfItems</c>), in first-seen order.
    /// </summary>
    public static IReadOnlyList<string> ElementKeysOf(IReadOnlyList<IHumanEdit> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var out_ = new List<string>(items.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            // An element-creation item is keyed by the IFC id it was drawn with.
            string? key = item switch
            {
                FieldOverridesHumanEdit fields => fields.ElementGuid,
                ElementDeletedHumanEdit deleted => deleted.ElementGuid,
                ElementAddedHumanEdit added => added.Spec.IfcGlobalId,
                ConstraintDeletedHumanEdit => null,
                // A released level carries no GUID.
                LevelDeletedHumanEdit => null,
                _ => throw new ArgumentException(
                    $"No element-key rule for human edit item '{item?.GetType().Name}'; a new item kind must say which element it edits.",
                    nameof(items)),
            };
            // Null or empty keys are skipped, so constraint and level items add nothing. The
            // ordinal set keeps the first occurrence: fields on A, delete A, add B gives [A, B].
            if (!string.IsNullOrEmpty(key) && seen.Add(key)) out_.Add(key);
        }
        return out_;
    }

    /// <summary>
    /// Group a session's property changes by element, one typed
    /// <see cref="FieldOverridesHumanEdit"/> per element, in first-seen order
    /// (TypeScript <c>fieldOverridesItems</c>).
    /// </summary>
    public static IReadOnlyList<FieldOverridesHumanEdit> FieldOverridesItems(
        IReadOnlyList<ChangedField> changes, long sourceElementId)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // Changes with a zero element id pick up sourceElementId during partitioning, before each
        // group becomes an item.
        return PartitionByElement(changes, sourceElementId).Select(FieldOverridesItem).ToArray();
    }

    /// <summary>
    /// Build a typed element-creation item from the adapter's extraction result
    /// (TypeScript <c>elementAddedItem</c>).
    /// </summary>
    public static ElementAddedHumanEdit ElementAddedItem(ElementSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Kind is required because the single-item reason reads "drew {Kind} {Name}". Name may be
        // null, which leaves that part of the text blank.
        ArgumentException.ThrowIfNullOrEmpty(spec.Kind);
        return new ElementAddedHumanEdit
        {
            Spec = new AddedElementSpec
            {
                Kind = spec.Kind,
                Name = spec.Name,
                IfcGlobalId = spec.IfcGlobalId,
                // The extractor's JSON-ready values → the wire's JsonElement literals.
                Fields = spec.Fields.ToDictionary(pair => pair.Key, pair => ToWireValue(pair.Value)),
                ElementId = spec.ElementId,
            },
        };
    }

    /// <summary>
    /// A human removal of an element
    /// (TypeScript <c>elementDeletedItem</c>). <c>elementId</c> may be null when
    /// the element's numeric id is no longer known.
    /// </summary>
    public static ElementDeletedHumanEdit ElementDeletedItem(string elementGuid, long? elementId = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(elementGuid, nameof(elementGuid));
        return new ElementDeletedHumanEdit { ElementGuid = elementGuid, ElementId = elementId };
    }

    /// <summary>
    /// A level the human removed
    /// (TypeScript <c>releaseLevelItem</c>). Name IS the identity — no GUID rides.
    /// </summary>
    public static LevelDeletedHumanEdit LevelDeletedItem(DeletedLevel level)
    {
        // The name is the level's only identity on the wire, so an empty name is rejected rather
        // than sent as a level no one can match.
        ArgumentException.ThrowIfNullOrEmpty(level.Story.Name);
        return new LevelDeletedHumanEdit
        {
            Ref = level.Story.Uid,
            Name = level.Story.Name,
            ElementId = level.ElementId,
        };
    }

    /// <summary>
    /// A structural constraint set that Revit removed with a human-owned element
    /// (TypeScript <c>constraintDeletedItem</c>).
    /// </summary>
    public static ConstraintDeletedHumanEdit ConstraintDeletedItem(string kind, IReadOnlyList<string> members)
    {
        ArgumentException.ThrowIfNullOrEmpty(kind, nameof(kind));
        ArgumentNullException.ThrowIfNull(members, nameof(members));
        // A revoke with no members would name nothing to release, so it throws instead of
        // producing an empty item.
        if (members.Count == 0)
            throw new ArgumentException(
                "A constraint revoke needs at least one member key.", nameof(members));
        return new ConstraintDeletedHumanEdit { Kind = kind, Members = members.ToArray() };
    }

    /// <summary>
    /// One element's run of property changes as the typed per-element item
    /// (TypeScript <c>fieldOverridesItem</c>). Every changed field becomes one
    /// entry in first-seen order; the first non-zero element id is stamped on the item.
    /// </summary>
    private static FieldOverridesHumanEdit FieldOverridesItem(IReadOnlyList<ChangedField> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        if (changes.Count == 0)
            throw new ArgumentException(
                "A field-override item needs at least one changed field.", nameof(changes));
        // The first change fixes the element for the whole item. A later change with a different
        // GUID throws, so callers must pass one partition from PartitionByElement.
        string first = changes[0].ElementGuid;
        ArgumentException.ThrowIfNullOrEmpty(first, "elementGuid");
        long sourceElementId = 0;
        var overrides = new List<FieldOverrideItem>(changes.Count);
        foreach (var change in changes)
        {
            ArgumentException.ThrowIfNullOrEmpty(change.ElementGuid);
            ArgumentException.ThrowIfNullOrEmpty(change.Field);
            ArgumentNullException.ThrowIfNull(change.Value);
            if (!string.Equals(change.ElementGuid, first, StringComparison.Ordinal))
                throw new ArgumentException(
                    $"A field-override item carries one element's fields; got '{change.ElementGuid}' and '{first}'.",
                    nameof(changes));
            // The first non-zero id wins, and later ids are ignored. With ids [0, 42, 57] the item
            // gets 42; if every id is zero, the item keeps 0.
            sourceElementId = sourceElementId == 0 ? change.ElementId : sourceElementId;
            overrides.Add(new FieldOverrideItem
            {
                Field = change.Field,
                Value = ToWireValue(change.Value),
            });
        }
        return new FieldOverridesHumanEdit
        {
            ElementGuid = first,
            Overrides = overrides,
            ElementId = sourceElementId,
        };
    }

    /// <summary>
    /// A single level deletion has no case of its own, so it gets the generic "1 item" text.
    /// </summary>
    private static string BatchReason(IReadOnlyList<IHumanEdit> items)
    {
        if (items.Count == 1)
            return items[0] switch
            {
                FieldOverridesHumanEdit fields =>
                    "revit human edit: human now owns " +
                    string.Join(", ", fields.Overrides.Select(o => o.Field)) +
                    " on " + fields.ElementGuid,
                ElementAddedHumanEdit addedItem =>
                    $"revit human edit: drew {addedItem.Spec.Kind} {addedItem.Spec.Name}",
                ElementDeletedHumanEdit deletedItem =>
                    $"revit human edit: deleted owned element {deletedItem.ElementGuid}",
                ConstraintDeletedHumanEdit deletedConstraint =>
                    $"revit human edit: deleted the {deletedConstraint.Kind} lock constraint",
                _ => "revit human edit: 1 item",
            };
        // Multi-item: kind-qualified counts, not a bare item count.
        int fieldElements = items.OfType<FieldOverridesHumanEdit>().Count();
        int added = items.OfType<ElementAddedHumanEdit>().Count();
        int deleted = items.OfType<ElementDeletedHumanEdit>().Count();
        int constraints = items.OfType<ConstraintDeletedHumanEdit>().Count();
        return $"revit human edit: {items.Count} items (fields on {fieldElements} elements, {added} added, {deleted} deleted, {constraints} constraints released)";
    }

    /// <summary>
    /// JSON-clean extraction value → the wire's <see cref="JsonElement"/> shape.
    /// </summary>
    internal static JsonElement ToWireValue(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>Partition one session's changed fields by owning element as Core-neutral
    /// batches, each in first-seen order. (TypeScript <c>partitionByElement</c>.)</summary>
    public static IReadOnlyList<IReadOnlyList<ChangedField>> PartitionByElement(
        IReadOnlyList<ChangedField> changes, long sourceElementId)
    {
        ArgumentNullException.ThrowIfNull(changes);
        var batches = new List<List<ChangedField>>();
        var byElement = new Dictionary<string, List<ChangedField>>(StringComparer.Ordinal);
        foreach (var change in changes)
        {
            ArgumentException.ThrowIfNullOrEmpty(change.ElementGuid, nameof(changes));
            // The list stored in the dictionary is the same object added to batches, so later
            // appends land in the returned batch. Batches keep the order in which each GUID first
            // appears.
            if (!byElement.TryGetValue(change.ElementGuid, out var group))
            {
                group = [];
                byElement[change.ElementGuid] = group;
                batches.Add(group);
            }
            // A zero id is filled from sourceElementId. The `with` expression makes a copy, so the
            // caller's change stays as it was.
            group.Add(change.ElementId == 0 ? change with { ElementId = sourceElementId } : change);
        }
        return batches;
    }

    /// <summary>
    /// The opening mark edit as its changed-field candidates
    /// (TypeScript `markChangedFields`); none when the mark is absent.
    /// </summary>
    public static IReadOnlyList<ChangedField> OpeningChangedFields(string key, string? mark)
    {
        ArgumentException.ThrowIfNullOrEmpty(key, nameof(key));
        // Only null means absent. An empty string still yields a "mark" change, so a cleared mark
        // is reported.
        if (mark == null) return [];
        return [new ChangedField(key, "mark", mark)];
    }

    /// <summary>
    /// The room snapshot's user-inspector fields as candidates
    /// (TypeScript `roomChangedFields`) — name, number, department, occupancy,
    /// accessibility, height and the finish fields. A null value is left out.
    /// </summary>
    public static IReadOnlyList<ChangedField> RoomChangedFields(
        string key, string? name, string? number, string? department, double? heightMeters,
        string? floorFinish = null, string? ceilingFinish = null, string? wallFinish = null, string? baseFinish = null,
        string? occupancy = null, string? dwellingUnitAccessibility = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(key, nameof(key));
        var fields = new List<ChangedField>();
        if (name != null) fields.Add(new ChangedField(key, "name", name));
        if (number != null) fields.Add(new ChangedField(key, "number", number));
        if (department != null) fields.Add(new ChangedField(key, "department", department));
        if (occupancy != null) fields.Add(new ChangedField(key, "occupancy", occupancy));
        if (dwellingUnitAccessibility != null)
            fields.Add(new ChangedField(key, "dwelling_unit_accessibility", dwellingUnitAccessibility));
        // Fields are emitted in this fixed order whatever the argument order. A null height is
        // left out, but zero is kept.
        if (heightMeters is { } height) fields.Add(new ChangedField(key, "height", height));
        if (floorFinish != null) fields.Add(new ChangedField(key, "floor_finish", floorFinish));
        if (ceilingFinish != null) fields.Add(new ChangedField(key, "ceiling_finish", ceilingFinish));
        if (wallFinish != null) fields.Add(new ChangedField(key, "wall_finish", wallFinish));
        if (baseFinish != null) fields.Add(new ChangedField(key, "base_finish", baseFinish));
        return fields;
    }

    /// <summary>
    /// A point in metres with its Z made relative to the given level elevation.
    /// </summary>
    public static Dictionary<string, object> LevelRelativeOriginValue(
        double xMeters, double yMeters, double zWorldMeters, double levelElevationMeters)
        => LevelRelativeOriginValue(xMeters, yMeters,
            LevelZ.ToLevelRelative(new WorldZ(zWorldMeters), levelElevationMeters));

    /// <summary>
    /// Window/door origin: the sill height is taken off the reported world Z
    /// before it is made level-relative (TypeScript `openingOriginValue`).
    /// </summary>
    public static Dictionary<string, object> OpeningOriginValue(
        double xMeters, double yMeters, double zWorldMeters, double levelElevationMeters, double sillMeters = 0)
        => LevelRelativeOriginValue(xMeters, yMeters, zWorldMeters - sillMeters, levelElevationMeters);

    /// <summary>A point in metres with an already level-relative Z.</summary>
    public static Dictionary<string, object> LevelRelativeOriginValue(double xMeters, double yMeters, LevelRelativeZ z)
        => new() { ["x"] = xMeters, ["y"] = yMeters, ["z"] = z.Meters };

    /// <summary>A plan rotation about Z, in canonical radians.</summary>
    public static Dictionary<string, object> RotationZValue(double zRadians)
        => new() { ["z"] = PlanRotation.Canonical(zRadians) };

    /// <summary>A line whose two end points are made level-relative.</summary>
    public static Dictionary<string, object> LevelRelativeLineValue(
        double startXMeters, double startYMeters, double startZWorldMeters,
        double endXMeters, double endYMeters, double endZWorldMeters, double levelElevationMeters)
        => new()
        {
            ["start"] = LevelRelativeOriginValue(startXMeters, startYMeters, startZWorldMeters, levelElevationMeters),
            ["end"] = LevelRelativeOriginValue(endXMeters, endYMeters, endZWorldMeters, levelElevationMeters),
        };

    /// <summary>
    /// Structural v1 catalogues only Width + Height as cross-section fields
    /// (TypeScript `structuralCrossSectionFields`); nothing is reported for an
    /// element that is not minted.
    /// </summary>
    public static IReadOnlyList<ChangedField> StructuralCrossSectionFields(
        string key, bool isMinted, double? widthMeters, double? heightMeters)
    {
        ArgumentException.ThrowIfNullOrEmpty(key, nameof(key));
        // An element that is not minted reports nothing, even when width or height is given.
        if (!isMinted) return [];
        var fields = new List<ChangedField>();
        if (widthMeters is { } width) fields.Add(new ChangedField(key, "cross_section_width", width));
        // The height argument is reported under the wire field "cross_section_depth".
        if (heightMeters is { } height) fields.Add(new ChangedField(key, "cross_section_depth", height));
        return fields;
    }

    /// <summary>
    /// Whether a Revit-side transaction is the project-stamp linker's own
    /// Undo/Redo round trip (TypeScript <c>isProjectStampUndoRedo</c>): every
    /// transaction is a bind/disconnect, nothing was added or deleted, and only
    /// the project information element changed.
    /// </summary>
    public static bool IsProjectStampUndoRedo(
        IReadOnlyCollection<string> transactionNames, bool isUndoRedo,
        IReadOnlyCollection<long> modifiedIds, int addedCount, int deletedCount, long projectInformationId)
    {
        ArgumentNullException.ThrowIfNull(transactionNames);
        ArgumentNullException.ThrowIfNull(modifiedIds);
        // The Count > 0 guard is needed because All is true on an empty sequence. An empty
        // modifiedIds set still passes, since nothing other than project information changed.
        return isUndoRedo && transactionNames.Count > 0 &&
            transactionNames.All(IsProjectStampTransaction) && addedCount == 0 && deletedCount == 0 &&
            modifiedIds.All(id => id == projectInformationId);
    }

    /// <summary>
    /// Names are compared exactly and ordinally. A null name matches neither constant, so it
    /// returns false.
    /// </summary>
    private static bool IsProjectStampTransaction(string? name) =>
        string.Equals(name, FennoRaTransactionName.BindProject, StringComparison.Ordinal) ||
        string.Equals(name, FennoRaTransactionName.DisconnectProject, StringComparison.Ordinal);

    /// <summary>The JSON <c>null</c> literal as a wire value.</summary>
    public static JsonElement WireNull { get; } = JsonDocument.Parse("null").RootElement.Clone();
}
