namespace RevitAddin.Core;

/// <summary>
/// One model group: the members sharing an instance name, exactly as the
/// model's <c>FennoRa_GroupInstance</c> parameter reads, with the definition
/// it was placed from. A receipt naming some blank members still yields a group
/// of its readable members, but is also held out.
/// </summary>
public sealed record ModelGroup(
    string InstanceName,
    IReadOnlyList<string> MemberNames,
    string Definition = "");

/// <summary>
/// The model's group receipts read back from the wire: the readable groups, and
/// the receipts held out because their payload could not settle a group.
/// </summary>
public sealed record ModelGroupReceipts(
    IReadOnlyList<ModelGroup> Groups,
    IReadOnlyList<HeldOutEntity> HeldOut)
{
    /// <summary>
    /// Shared empty instance, so its MayClearStamps is true.
    /// </summary>
    public static ModelGroupReceipts None { get; } = new(Array.Empty<ModelGroup>(), Array.Empty<HeldOutEntity>());

    /// <summary>
    /// Whether stamps that no readable receipt claims may be cleared. A
    /// <c>ModelGroupInstance</c> receipt held out for any reason is still one the
    /// model intends, so its members may carry stamps a repaired receipt would
    /// claim again; erasing them would lose those stamps. Only a full read, with
    /// no held-out group receipt at all, allows clearing.
    /// </summary>
    public bool MayClearStamps => HeldOut.Count == 0;
}

/// <summary>
/// Groups instances sharing a nonblank instance name, with each group's centroid
/// as the anchor that line the connection draws to. Nothing here writes a
/// parameter or creates a line; this is the decision the Revit writer acts on.
/// </summary>
public static class ModelGroupPlan
{
    /// <summary>
    /// Read back through the generic forward translator.
    /// </summary>
    public const string ReceiptEntityType = "ModelGroupInstance";

    public const string InstanceNameParameterName = "FennoRa_GroupInstance";

    public const double PinLiftFeet = 0d;

    /// <summary>
    /// The model's ground truth about groups, as wire receipts. An
    /// <c>ModelGroupInstance</c> whose payload cannot be read is held out with the
    /// forward translator's error. One whose <c>instance_name</c> is absent or
    /// empty is held out as <c>"instance_name is missing or empty"</c>, and one
    /// whose members are absent or blank as
    /// <c>"members are missing or unreadable"</c>; the latter still yields a
    /// group of whichever members it names readably.
    /// </summary>
    public static ModelGroupReceipts ReadReceipts(IEnumerable<Wire.WireEntity> entities)
    {
        ArgumentNullException.ThrowIfNull(entities);

        var groups = new List<ModelGroup>();
        var heldOut = new List<HeldOutEntity>();
        // The position counts every entity, not only receipts, so a held-out position indexes into
        // the full input.
        foreach (var (entity, position) in entities.Select((entity, position) => (entity, position)))
        {
            if (entity.Type != ReceiptEntityType)
            {
                continue;
            }

            var read = ForwardTranslator.ReadEntityData(entity);
            // Anything other than a ModelGroupInstance payload is held out, including a read that
            // succeeded as another type. A missing error becomes an empty string.
            if (read.Data is not Wire.ModelGroupInstance model)
            {
                heldOut.Add(new HeldOutEntity(entity.Name, ReceiptEntityType, read.Error ?? string.Empty, position));
                continue;
            }

            var name = model.InstanceName;
            // Null and empty names are held out, but a whitespace-only name has length and passes.
            if (name is not { Length: > 0 })
            {
                // Without a name the receipt cannot be keyed to a group.
                heldOut.Add(new HeldOutEntity(
                    entity.Name,
                    ReceiptEntityType,
                    "instance_name is missing or empty",
                    position));
                continue;
            }

            // Drops null and empty members, but keeps whitespace-only ones. For example, ["A", "",
            // "B"] yields a group of A and B and also a hold-out.
            var members = (model.Members ?? [])
                .Where(member => member is { Length: > 0 })
                .ToList();
            // The count mismatch catches any blank entry, and the zero count catches an empty
            // list. Both block clearing through MayClearStamps.
            if (model.Members == null || members.Count != model.Members.Count || members.Count == 0)
            {
                // absent, or naming a blank member: either way the receipt is held out,
                // so stamps are not cleared while it stays incomplete
                heldOut.Add(
                    new HeldOutEntity(entity.Name, ReceiptEntityType, "members are missing or unreadable", position));
            }

            // A receipt whose members are all blank adds only the hold-out, never an empty group.
            if (members.Count > 0)
            {
                groups.Add(new ModelGroup(name, members, model.Definition ?? string.Empty));
            }
        }

        return new ModelGroupReceipts(groups, heldOut);
    }

    /// <summary>
    /// With the group's member anchors, the point a connection line is drawn to:
    /// their centre, lifted above the slab the elements sit on so the line reads as
    /// picking them out rather than vanishing into it.
    /// <para>
    /// A solid element centred on an anchor it placed itself (a box) is covered by
    /// the line this returns, which ends at that point. Splitting the line at the
    /// element's edge would need each member's extent, which does not yet reach
    /// this layer.
    /// </para>
    /// </summary>
    public static Vec3? Centroid(IReadOnlyList<Vec3> memberAnchors, double liftFeet)
    {
        ArgumentNullException.ThrowIfNull(memberAnchors);
        // An empty list returns null rather than dividing zero by zero, which would give a NaN
        // point.
        if (memberAnchors.Count == 0)
        {
            return null;
        }

        var x = 0d;
        var y = 0d;
        var z = 0d;
        foreach (var anchor in memberAnchors)
        {
            x += anchor.X;
            y += anchor.Y;
            z += anchor.Z;
        }

        var count = memberAnchors.Count;
        // The lift applies to Z only. For example, anchors (0,0,0) and (2,4,6) with a lift of 1
        // give (1,2,4).
        return new Vec3(x / count, y / count, z / count + liftFeet);
    }

    /// <summary>
    /// The key a group colors its line and marker by. Keyed on the
    /// definition when there is one, so every instance of a design shares one.
    /// Re-keying on
    /// the instance name would hand two instances of one definition two different
    /// colors whenever a design places a group in more than one place.
    /// </summary>
    public static string ColorKey(ModelGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // An empty definition falls back to the instance name, so ungrouped designs still get a
        // per-instance color.
        if (group.Definition.Length <= 0)
        {
            return group.InstanceName;
        }

        return group.Definition;
    }

    /// <summary>
    /// Which palette entry a key takes. A stable hash rather than the key's own,
    /// because the built-in <see cref="string"/> hash is specified to change
    /// between processes: the same connection should keep its color across
    /// sessions, and a per-process hash would defeat that.
    /// <para>32-bit FNV-1a: collisions are possible and acceptable, since two
    /// groups sharing a color is a cosmetic artifact, not an error.</para>
    /// </summary>
    public static int ColorIndex(string key, int paletteSize)
    {
        // A palette size of at least 1 keeps the modulo below from dividing by zero.
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentOutOfRangeException.ThrowIfLessThan(paletteSize, 1);

        // The standard 32-bit FNV-1a offset basis. The loop hashes UTF-16 chars, not UTF-8 bytes,
        // so non-ASCII keys differ from a byte-wise FNV-1a.
        var hash = 2166136261u;
        foreach (var character in key)
        {
            // Relies on uint multiplication wrapping modulo 2^32.
            hash = (hash ^ character) * 16777619u;
        }

        // Taking the remainder as uint before the cast keeps the index in 0..paletteSize-1 and
        // never negative.
        return (int)(hash % (uint)paletteSize);
    }
}
