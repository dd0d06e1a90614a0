using System.Text.Json;
using System.Text.Json.Nodes;
using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// A native constraint this bridge owns — a WallPair proportion or a group lock —
/// described without reference to Revit objects, so its identity and the members
/// it needs stay testable off the host.
/// </summary>
public sealed record ConstraintPlan(string Kind, IReadOnlyList<string> Members)
{
    public const string WallPairKind = "wall_pair";
    public const string StackKind = "stack";

    private const string WallPairEntityType = "WallPairProportion";
    private const string StackEntityType = "VerticalStackRelation";

    /// <summary>
    /// The relations the model asks for right now: WallPair proportions with a
    /// ratio of at least one and locked vertical stacks. Entities that cannot be
    /// read or keyed are held out instead.
    /// </summary>
    public static GovernedRelations GovernedFrom(ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var plans = new List<ConstraintPlan>();
        var heldOut = new List<HeldOutEntity>();
        // The position lets a held-out entity be traced back to its place in the snapshot.
        foreach (var (entity, position) in model.Entities.Select((entity, position) => (entity, position)))
        {
            // Other entity types are ignored outright, not held out, so they never block
            // retraction.
            if (entity.Type is not (WallPairEntityType or StackEntityType))
            {
                continue;
            }

            var data = ForwardTranslator.ReadEntityData(entity);
            if (data.Data is null)
            {
                // An entity the table cannot even translate is exactly a
                // relation this client cannot see, so the governed set from
                // what it can see must not presume authority to delete.
                heldOut.Add(new HeldOutEntity(entity.Name, entity.Type, data.Error ?? string.Empty, position));
                continue;
            }

            // A null result means a proportion with a ratio below one or missing, or an unlocked
            // stack. Such an entity is neither governed nor held out.
            var plan = Governed(data.Data);
            if (plan is null)
            {
                continue;
            }

            try
            {
                // The Key getter is read only to run its validation, so an unkeyable plan never
                // reaches GovernedRelations.Keys.
                _ = plan.Key;
                plans.Add(plan);
            }
            catch (ArgumentException refused)
            {
                // A relation that translates but cannot be keyed is held out
                // under the entity's own name rather than escaping as a failure.
                heldOut.Add(new HeldOutEntity(entity.Name, entity.Type, refused.Message, position));
                continue;
            }

        }

        return new GovernedRelations(plans, heldOut);
    }

    private static ConstraintPlan? Governed(WireEntityData data)
    {
        if (data is WallPairProportion { Proportion.Ratio.Value: >= 1.0 } proportion)
        {
            return new ConstraintPlan(
                WallPairKind,
            [
                proportion.WallAId,
                proportion.WallBId,
            ]);
        }

        if (data is VerticalStackRelation { Stack.Locked.Value: true } stack)
        {
            // Missing members become an empty list. Key then rejects it, so the entity is held
            // out.
            return new ConstraintPlan(StackKind, stack.Members ?? Array.Empty<string>());
        }

        return null;
    }

    /// <summary>
    /// The relation's identity: its kind followed by its members in ordinal order.
    /// </summary>
    public string Key
    {
        // Order-independent: members "b","a" of a wall pair give ["wall_pair","a","b"], the same
        // key as "a","b". JSON quoting keeps a member containing a comma or quote from merging
        // with its neighbours.
        get
        {
            // JSON remains the collision-safe identity encoding for existing
            // ledger keys.
            if (string.IsNullOrWhiteSpace(Kind) ||
                Members is null ||
                Members.Count < 2 ||
                (Kind == WallPairKind && Members.Count != 2) ||
                Members.Any(string.IsNullOrWhiteSpace) ||
                Members.Distinct(StringComparer.Ordinal).Count() != Members.Count)
            {
                throw new ArgumentException("A governed relation requires distinct, nonblank members.");
            }

            return JsonSerializer.Serialize(
                (IEnumerable<string>)[Kind, .. Members.OrderBy(member => member, StringComparer.Ordinal)]);
        }
    }
}

/// <summary>
/// The proportion and group constraints the present model asks for, together
/// with the entities the snapshot cannot show. Owned relations are retracted
/// only when nothing was held out.
/// </summary>
public sealed record GovernedRelations(
    IReadOnlyList<ConstraintPlan> Plans,
    IReadOnlyList<HeldOutEntity> HeldOut)
{
    /// <summary>
    /// Two plans with the same key collapse into one entry.
    /// </summary>
    public IReadOnlySet<string> Keys { get; } = new HashSet<string>(Plans.Select(plan => plan.Key), StringComparer.Ordinal);

    /// <summary>
    /// A single held-out entity blocks every deletion, since the missing relation might be one of
    /// the owned ones.
    /// </summary>
    public bool MayRetract => HeldOut.Count == 0;

    public bool ShouldDelete(ConstraintPlan owned)
    {
        ArgumentNullException.ThrowIfNull(owned);
        return MayRetract && !Keys.Contains(owned.Key);
    }
}
