namespace RevitAddin.Core;

using RevitAddin.Core.Wire;

// Turns one model's read into the human-edit items of that change, and says what they mean.
// A pass remembers the keys each item names, so a skip ledger that names items resolves against
// the model it was asked about. BuildEvent composes the batch. Everything it reads is data:
// nothing here touches Revit or decides anything. The decisions live in the translators.
public sealed class HumanEditPass
{
    // How many item labels a summary names before it counts the rest.
    private const int DescribedItems = 8;

    private readonly ReverseReadBaseline _baseline;
    private readonly string? _documentIdentity;
    private readonly ReverseLevelNames _levelNames;
    // null when nothing could have diverged in front of this pass — preview, the sweep. Live,
    // this is what stops stale field overrides riding a human edit the user made.
    private readonly DivergedElementReads? _diverged;
    /// <summary>
    /// Once set, stays set: a single item with unknown keys makes ElementKeys null for the rest of
    /// the pass.
    /// </summary>
    private bool _barrier;
    /// <summary>
    /// Sticky across calls: one live room edit shaping any post is enough to keep the whole batch
    /// from the sweep.
    /// </summary>
    private bool _usesLiveObservation;

    public HumanEditPass(ReverseReadBaseline baseline, string? documentIdentity,
        ReverseLevelNames levelNames, DivergedElementReads? diverged = null)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(levelNames);
        _baseline = baseline;
        // An empty identity counts as none. With none, AddFieldOverrides posts the read without
        // diffing it against the baseline or trimming diverged elements.
        _documentIdentity = string.IsNullOrEmpty(documentIdentity) ? null : documentIdentity;
        _levelNames = levelNames;
        _diverged = diverged;
    }

    public HumanEditBatchPayloadOrigin? Origin { get; init; }

    public IReadOnlyList<IHumanEdit> Items => _items;
    private readonly List<IHumanEdit> _items = [];

    // Item for item beside Items: what the read measured, before level names were applied.
    public IReadOnlyList<IHumanEdit> ItemsAsRead => _itemsAsRead;
    private readonly List<IHumanEdit> _itemsAsRead = [];

    // Per wall, in pass order, a wall_opening_origin read this pass could not project: the host
    // is off the ledger with a remembered host stamp, and this pass reads no stamp. Its batch's
    // sibling field items still post.
    public IReadOnlyList<ChangedField> UnreadableWallOpeningOrigins => _unreadableWallOpeningOrigins;
    private readonly List<ChangedField> _unreadableWallOpeningOrigins = [];

    /// <summary>
    /// Null rather than a partial list: once any item's keys are unknown, the list cannot be the
    /// batch's full scope.
    /// </summary>
    public IReadOnlyList<string>? ElementKeys => _barrier ? null : _elementKeys;
    private readonly List<string> _labels = [];
    private readonly List<string> _elementKeys = [];
    /// <summary>
    /// Ordinal de-duplication: a key named by several items is listed once, where it first
    /// appeared.
    /// </summary>
    private readonly HashSet<string> _seenKeys = new(StringComparer.Ordinal);

    // The host batch's ledger scope.
    // A carrier revoke adds no key: it names the plan's source, never an element that posts.
    public IReadOnlyList<string> DeletedKeys => _deletedKeys;
    private readonly List<string> _deletedKeys = [];

    // Each deleted level's ledger delete key, beside the element keys the other passes sweep.
    public IReadOnlyList<string> DeletedStories => _deletedStories;
    private readonly List<string> _deletedStories = [];

    // Whether every change the pass found posts as a field override. Only such a batch may stand
    // in for a touch-up: anything else with a value already in the record would post a no-op the
    // consumer refuses to apply.
    public bool OnlyFieldOverrides => _items.TrueForAll(static item => item is FieldOverridesHumanEdit);

    // Whether the sweep may recover this batch: field overrides only, none shaped by a live room edit.
    public bool RecoverableBySweep => OnlyFieldOverrides && !_usesLiveObservation;

    // What the log says about this batch, one place, so the producer's report and the outbox
    // poll cannot split.
    public string Description
    {
        get
        {
            // For example, 10 labels give the first 8 and ", and 2 more"; 8 or fewer give no tail.
            var leading = string.Join(", ", _labels.Take(DescribedItems));
            var tail = _labels.Count > DescribedItems ? $", and {_labels.Count - DescribedItems} more" : string.Empty;
            return $"{Kind} ({_items.Count} item{(_items.Count == 1 ? string.Empty : "s")}: {leading}{tail})";
        }
    }

    // This pass's own noun, one place, so the producer's report and the outbox poll cannot split.
    public string Kind => IsHostObservation ? "host observation batch" : "human edit batch";

    private bool IsHostObservation => _items.Count > 0 && _items.TrueForAll(IsPhaseListAlone);

    // An item that only sets the project root's phase list is a host observation, not a human edit.
    private static bool IsPhaseListAlone(IHumanEdit item) =>
        item is FieldOverridesHumanEdit overrides && overrides.ElementGuid == "Model[root]"
        && overrides.Overrides.All(static field => field.Field == "project_phases");

    // Every item's label, in pass order.
    public string Elements => string.Join(", ", _labels);

    // Posts what changed in one element's read since the baseline, minus what diverged elements
    // may not post. Returns how many items it added.
    public int AddFieldOverrides(
        IReadOnlyList<ChangedField> read,
        long sourceElementId,
        ObservedRoomEdit? roomEdit = null)
    {
        ArgumentNullException.ThrowIfNull(read);
        // The divergence trim runs before the baseline diff, so a trimmed field is never compared
        // or posted.
        var changed = _documentIdentity is null
            ? read
            : _baseline.ChangedSince(_documentIdentity, WithoutWhatDivergedElementsMayNotPost(
                _documentIdentity, read, sourceElementId, roomEdit));
        // An element with nothing changed posts nothing.
        if (changed.Count == 0)
        {
            return 0;
        }
        // The pass's flag tracks whether a live room edit shaped what posted.
        _usesLiveObservation |= roomEdit is not null && changed.Any(roomEdit.Matches);

        // A changed Wall_Opening_Origin asks its host's question, not the opening's own.
        // Projected off the read before anything posts.
        var (asRead, projected) = _baseline.ProjectWallOpeningOrigins(
            _documentIdentity!, changed, sourceElementId,
            _unreadableWallOpeningOrigins.Add);

        // Projected only: every consumer — level identity, duplicate keys, ledger keys, the write
        // path — reads the posted set, never the host's.
        return AddMeasuredFieldOverrides(asRead, projected, sourceElementId);
    }

    // asRead is the measured set, preserved item for item: the summary names what the human
    // measured. projected is what posts, descriptor for descriptor; both carry the same fields
    // in the same order.
    internal int AddMeasuredFieldOverrides(
        IReadOnlyList<ChangedField> asRead,
        IReadOnlyList<ChangedField> projected,
        long sourceElementId)
    {
        // The same reference means no origin was projected, so identity and order already hold.
        if (!ReferenceEquals(asRead, projected))
        {
            // Items and measured items are paired by index below, so any change in count, element
            // or field order would attach a label and measured form to the wrong item.
            if (asRead.Count != projected.Count
                || asRead.Zip(projected).Any(static p =>
                    p.First.ElementGuid != p.Second.ElementGuid || p.First.Field != p.Second.Field
                    || p.First.ElementId != p.Second.ElementId))
            {
                throw new ArgumentException("Posted fields must preserve the measured fields' identity and order.", nameof(projected));
            }
        }
        // Only the posted set gets level names; asRead stays as measured, so ItemsAsRead shows the
        // raw read.
        var posted = _levelNames.Apply(projected);
        // Level names apply to what posts; the measured items keep the read as it was.
        var items = ReverseTranslator.FieldOverridesItems(posted, sourceElementId);
        var measured = ReverseTranslator.FieldOverridesItems(asRead, sourceElementId);

        // Partitioned the way the translator partitioned, so each label lines up with its item.
        var elements = ReverseTranslator.PartitionByElement(posted, sourceElementId);
        // Assumes the translator yields one item per element partition of posted, in partition
        // order, so items, measured and elements share indexes.
        for (var i = 0; i < items.Count; i++)
        {
            Add(items[i], measured[i], OverrideLabel(elements[i]), [items[i].ElementGuid!]);
        }
        return items.Count;
    }

    // posted is ReverseTranslator.Posted's own product — what the ledger issued for exactly this
    // (posted descriptor, captured spec) — and captured is the spec the stamp register must carry,
    // Level-freeze overrides included.
    public void AddElementAdded(ElementSpec posted, ElementSpec captured)
    {
        ArgumentNullException.ThrowIfNull(posted);
        ArgumentNullException.ThrowIfNull(captured);
        IHumanEdit item = ReverseTranslator.ElementAddedItem(posted);
        Add(item, item, $"+{posted.Kind}:{posted.Name}", HumanEditKeys.ForAdd(posted, captured));
    }

    // elementId, where what went was an element, rides the deleted item.
    public void AddElementDeleted(string key, long? elementId = null)
    {
        IHumanEdit item = ReverseTranslator.ElementDeletedItem(key, elementId);
        Add(item, item, $"-{key}", [key]);
        // Only element deletes widen the ledger scope; level and constraint deletes keep their own
        // lists or none.
        _deletedKeys.Add(key);
    }

    public void AddLevelDeleted(DeletedLevel level)
    {
        IHumanEdit item = ReverseTranslator.LevelDeletedItem(level);
        Add(item, item, $"-level:{level.Story.Name}", HumanEditKeys.ForLevelDelete());
        // Stories carry a ledger delete key, not an element key, so they stay out of DeletedKeys.
        _deletedStories.Add(LevelIdentityLedger.DeleteKey(level.Story));
    }

    // The label names the released constraint's kind and members, so a release reads in the log
    // as what it was.
    public void AddConstraintDeleted(ConstraintPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        IHumanEdit item = ReverseTranslator.ConstraintDeletedItem(plan.Kind, plan.Members);
        Add(item, item, $"released {plan.Kind}[{string.Join(",", plan.Members)}]", HumanEditKeys.ForRevoke());
    }

    // Composes the batch event from the items, carrying Origin when one is set. A host
    // observation goes as the add-in's own (automation), not as a person's edit.
    public HumanEditBatchEvent? BuildEvent()
    {
        var built = ReverseTranslator.BuildHumanEditBatchEvent(_items);
        if (built is not null && IsHostObservation)
            built = built with { Actor = Actor.Automation, Reason = "revit host observation: the document's project_phases on Model[root]" };
        // With no items to build, the result stays null even when Origin is set.
        return built is not null && Origin is { } origin
            ? built with { Payload = built.Payload with { Origin = origin } }
            : built;
    }

    // Drops from the read what an element that diverged from its last write may not post,
    // judging each such element once. With nothing trimmed, the read itself comes back.
    private IReadOnlyList<ChangedField> WithoutWhatDivergedElementsMayNotPost(
        string documentIdentity, IReadOnlyList<ChangedField> read, long sourceElementId, ObservedRoomEdit? roomEdit)
    {
        // Without divergence tracking, nothing is trimmed and the read passes through untouched.
        if (_diverged is null)
        {
            return read;
        }
        var posted = new List<ChangedField>(read.Count);
        var trimmed = false;
        foreach (var element in ReverseTranslator.PartitionByElement(read, sourceElementId))
        {
            var identity = element[0].ElementGuid;
            var elementId = element[0].ElementId;
            // An element with no id, or one no longer diverged, posts every changed field without
            // judgement.
            if (elementId == 0 || !_diverged.StillDiverged(identity))
            {
                posted.AddRange(element);
                continue;
            }
            trimmed = true;
            // True only for the element the read is about, not a sibling it carries.
            var readByHost = elementId == sourceElementId;
            // A room is judged against its design fields as well.
            var isRoom = _diverged.IsRoom?.Invoke(elementId) == true;
            var evidence = _baseline.JudgeAgainstLastWrite(documentIdentity, elementId, identity, _diverged.StampOf(elementId), element, readByHost, isRoom,
                isRoom ? _diverged.RoomFieldsInDesign?.Invoke(identity, elementId) : null);
            // A sibling whose Revit state still shows the last write is left unrecorded; the host
            // is always recorded.
            if (readByHost || evidence.Verdict != LastWriteVerdict.RevitShowsLastWrite)
            {
                _diverged.Judged(identity, elementId, evidence);
            }
            // A room the human edited keeps the fields that edit touched, where the judged post
            // would not already carry them.
            if (readByHost && roomEdit is not null && isRoom && (!evidence.ReverseReadPosts || evidence.PartialRoomRecord))
            {
                // Excluding fields already in ChangedFields keeps a partial room record from
                // posting the same field twice.
                posted.AddRange(element.Where(field => roomEdit.Matches(field) && !evidence.ChangedFields.Contains(field)));
            }
            if (evidence.ReverseReadPosts)
            {
                // A partial room record posts only the fields the judgement found changed.
                // Otherwise the element posts minus the fields it no longer reads.
                posted.AddRange(evidence.PartialRoomRecord ? evidence.ChangedFields : element.Where(field => !evidence.FieldsNoLongerRead.Contains(field.Field, StringComparer.Ordinal)));
            }
        }
        // Returning the read itself when nothing was trimmed keeps the caller's list reference.
        return trimmed ? posted : read;
    }

    // Records an item beside its measured form and label; a null key list leaves ElementKeys
    // unknown for the whole pass.
    private void Add(IHumanEdit item, IHumanEdit itemAsRead, string label, IReadOnlyList<string>? keys)
    {
        _items.Add(item);
        _itemsAsRead.Add(itemAsRead);
        _labels.Add(label);
        // The item and its label are still recorded; only the key scope becomes unknown.
        if (keys is null)
        {
            _barrier = true;
            return;
        }
        foreach (var key in keys)
        {
            if (_seenKeys.Add(key))
            {
                _elementKeys.Add(key);
            }
        }
    }

    // Names an element's changed fields, followed by the first geometry any of them formats.
    private static string OverrideLabel(IReadOnlyList<ChangedField> element)
    {
        var fields = string.Join(",", element.Select(static change => change.Field));
        // Only the first element field that formats any geometry is shown; no geometry leaves the
        // label as fields alone.
        var geometry = element.Select(ReverseOverrideGeometry.Format).FirstOrDefault(static text => text.Length > 0) ?? string.Empty;
        // Relies on each partition holding at least one field.
        return geometry.Length > 0 ? $"{element[0].ElementGuid}({fields}) {geometry}" : $"{element[0].ElementGuid}({fields})";
    }

}
