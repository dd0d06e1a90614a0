/*
 * Holds up to six optional mullion statements for a curtain system, one per slot, and lets callers
 * read a statement by slot or map a slot to its DSL field name; AnyStated checks the distinct slot
 * list through Of.
 */
using System.Collections.Generic;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>A built two-grid curtain system's six named mullion slots.</summary>
public sealed record CurtainMullionSlots(
    MullionSlotStatement? VerticalInterior = null,
    MullionSlotStatement? VerticalBorder1 = null,
    MullionSlotStatement? VerticalBorder2 = null,
    MullionSlotStatement? HorizontalInterior = null,
    MullionSlotStatement? HorizontalBorder1 = null,
    MullionSlotStatement? HorizontalBorder2 = null)
{
    /// <summary>Every slot once (the enum's other names are aliases), in DSL field order.</summary>
    public static readonly IReadOnlyList<MullionSlot> All =
        [.. System.Enum.GetValues<MullionSlot>().Distinct()];

    /// <summary>
    /// Aliased enum names share a value, so they reach the same arm; the discard arm returns
    /// HorizontalBorder2 for that slot and for any value outside the named ones.
    /// </summary>
    public MullionSlotStatement? Of(MullionSlot slot) => slot switch
    {
        MullionSlot.VerticalInterior => VerticalInterior,
        MullionSlot.VerticalBorder1 => VerticalBorder1,
        MullionSlot.VerticalBorder2 => VerticalBorder2,
        MullionSlot.HorizontalInterior => HorizontalInterior,
        MullionSlot.HorizontalBorder1 => HorizontalBorder1,
        _ => HorizontalBorder2,
    };

    /// <summary>
    /// False only when every slot is null, as in a record built with no arguments.
    /// </summary>
    public bool AnyStated => All.Any(slot => Of(slot) is not null);

    /// <summary>
    /// As in Of, the discard arm gives the horizontal border 2 field name for anything not matched
    /// above.
    /// </summary>
    public static string DslField(MullionSlot slot) => slot switch
    {
        MullionSlot.VerticalInterior => "vertical_interior_mullion",
        MullionSlot.VerticalBorder1 => "vertical_border_1_mullion",
        MullionSlot.VerticalBorder2 => "vertical_border_2_mullion",
        MullionSlot.HorizontalInterior => "horizontal_interior_mullion",
        MullionSlot.HorizontalBorder1 => "horizontal_border_1_mullion",
        _ => "horizontal_border_2_mullion",
    };
}
