namespace RevitAddin.Core;

/// <summary>
/// The findings that tell the person why an edit they made by hand — to a curtain wall's grid
/// lines, a stair's runs or landings, or a wall's attachment — keeps Lanlafen AI from changing the
/// element, and how to let Lanlafen AI change it again. The wording names no field.
/// </summary>
public static class PersonEditTieFinding
{
    /// <summary>
    /// The finding's field name for a relation that holds until reverted.
    /// </summary>
    public static string FieldOf(NativeRelation tie) => tie switch
    {
        NativeRelation.CurtainLayoutPart => "curtain_layout_part",
        NativeRelation.WallAttachment => "wall_attachment",
        NativeRelation.StairPart => "stair_part",
        _ => throw new ArgumentOutOfRangeException(nameof(tie),
            tie, "A read-back tie raises no finding."),
    };

    /// <summary>
    /// The field names of every relation that holds until reverted.
    /// </summary>
    public static IReadOnlyList<string> Fields { get; } =
        [.. PersonEditTies.Read.Where(PersonEditTies.HoldsUntilReverted).Select(FieldOf)];

    /// <summary>
    /// The findings for the changed ties — one per relation, the roles of one relation meeting in one.
    /// </summary>
    /// <param name="name">The design's name for the object, the one a flag on the object names.</param>
    public static IReadOnlyList<InapplicableIntent> For(
        string name,
        IReadOnlyList<ChangedTie> changed)
    {
        // The name goes into every message, so an empty one is rejected rather than printed as ''.
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(changed);
        // One finding per relation, in the order each relation first appears in changed. A
        // HostedInsert row throws in Finding, since only holding relations have wording.
        return changed
            .GroupBy(row => row.Tie)
            .Select(group => Finding(name, group.Key,
                [.. group.Select(row => row.Role)]))
            .ToArray();
    }

    private static InapplicableIntent Finding(
        string name,
        NativeRelation tie,
        IReadOnlyList<string> roles) => tie switch
        {
            NativeRelation.CurtainLayoutPart => new(
                name,
                FieldOf(tie),
                $"the design's curtain wall '{name}'",
                $"your change to {GridLines(roles)} of this curtain wall",
                $"Lanlafen AI keeps your grid line on curtain wall '{name}'. " +
                    "The design cannot hold individual grid-line edits yet, " +
                    "so Lanlafen AI will not change this curtain wall while your edit stands. " +
                    "To let Lanlafen AI change it again, undo the edit or restore the grid line " +
                    "and any removed segments. " +
                    "To keep your edit, leave it.",
                "medium"),
            NativeRelation.StairPart => new(
                name,
                FieldOf(tie),
                $"the design's stair '{name}'",
                "your change to this stair's runs or landings",
                $"Lanlafen AI keeps your edit to stair '{name}'. " +
                    "The design cannot read back changed runs or landings yet, " +
                    "so Lanlafen AI will not change this stair while your edit stands. " +
                    "To let Lanlafen AI change it again, undo the edit or restore the run or landing. " +
                    "To keep your edit, leave it.",
                "medium"),
            NativeRelation.WallAttachment => new(
                name,
                FieldOf(tie),
                $"the design's wall '{name}'",
                $"your attachment of this wall's {Ends(roles)}",
                $"Lanlafen AI keeps the attachment of wall '{name}'. " +
                    "The design cannot hold an attachment yet, " +
                    "so Lanlafen AI will not change this wall while it is attached. " +
                    "To let Lanlafen AI change the wall again, " +
                    "detach it (select the wall, Modify, Detach Top/Base). " +
                    "To keep the attachment, leave it.",
                "medium"),
            _ => throw new ArgumentOutOfRangeException(nameof(tie),
                tie, "A read-back tie raises no finding."),
        };

    /// <summary>
    /// Which grid lines the roles name: vertical and horizontal lines are named apart, each
    /// direction with its own numbers.
    /// </summary>
    private static string GridLines(IReadOnlyList<string> roles)
    {
        var phrases = new (bool Vertical, string Noun)[]
            {
                (true, "vertical grid line"),
                (false, "horizontal grid line"),
            }
            .Select(direction => (direction.Noun,
                Triples: roles.Where(role =>
                    PersonEditTies.IsVerticalCurtainLine(role) == direction.Vertical).ToArray()))
            .Where(group => group.Triples.Length > 0)
            .Select(group => Parts(group.Noun, group.Triples))
            .ToArray();
        // Every role falls in one of the two directions, so only an empty role list reaches this
        // fallback.
        return phrases.Length > 0 ? string.Join(" and ", phrases) : "a grid line";
    }

    /// <summary>
    /// The parts the roles name by their 1-based numbers, sorted and without repeats.
    /// </summary>
    private static string Parts(string part, IReadOnlyList<string> roles)
    {
        // Roles with no readable ordinal drop out here. If none is left, the text falls back to
        // "a" plus the noun.
        var numbers = roles
            .Select(PersonEditTies.PartNumberOf)
            .OfType<int>()
            .Distinct()
            .Order()
            .ToArray();
        return numbers.Length switch
        {
            0 => $"a {part}",
            1 => $"{part} {numbers[0]}",
            _ => $"{part}s {string.Join(", ", numbers)}",
        };
    }

    /// <summary>
    /// Which ends of the wall the attachment roles name.
    /// </summary>
    private static string Ends(IReadOnlyList<string> roles)
    {
        bool top = roles.Any(PersonEditTies.IsTopAttachment);
        // Any role that is not a top attachment counts as the base. An empty role list gives
        // (false, false), which also reads as "base".
        bool bottom = roles.Any(role => !PersonEditTies.IsTopAttachment(role));
        return (top, bottom) switch
        {
            (true, true) => "top and base",
            (true, false) => "top",
            _ => "base",
        };
    }
}

/// <summary>A held relation whose role changed, with that role.</summary>
public readonly record struct ChangedTie(NativeRelation Tie, string Role);
