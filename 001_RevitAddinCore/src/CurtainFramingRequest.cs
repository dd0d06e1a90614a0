namespace RevitAddin.Core;

using System.Linq;
using System.Numerics;

/// <summary>
/// The stated framing of a curtain-wall command — the mullion slots and a panel — and what the element
/// must carry for it to verify. A slot not shaped by the wall is not stated; a panel with
/// <c>EmptyPanels</c> means every panel is empty, which is a different wall and a different element type.
/// </summary>
public sealed record CurtainFramingRequest(
    CurtainMullionSlots Slots,
    CurtainPanelStatement Panel,
    bool EmptyPanels)
{
    public static CurtainFramingRequest Of(CreateCurtainWallCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A missing slot set becomes six null statements, so no slot counts as stated and the
        // suffix stays empty.
        return new CurtainFramingRequest(
            command.MullionSlots ?? new CurtainMullionSlots(null, null, null, null, null, null),
            command.PanelType,
            command.EmptyPanels);
    }

    /// <summary>The panel the element is built with — none when the panels are empty.</summary>
    public CurtainPanelStatement EffectivePanel => EmptyPanels ? null : Panel;

    /// <summary>
    /// A panel given alongside EmptyPanels does not count, because EffectivePanel is null then.
    /// </summary>
    public bool IsStated => Slots.AnyStated || EffectivePanel is not null;

    /// <summary>
    /// The suffix that folds this framing into a curtain-panel type name — empty when the command states no
    /// framing, so every unstated wall keeps the type it has today, bit for bit.
    /// </summary>
    public string Suffix => IsStated ? " (framing " + MullionTypeSpecs.Digest(Canonical()) + ")" : string.Empty;

    /// <summary>True when the framing the element actually carries is the framing this command states — in
    /// every slot it states, and in the panel. A slot or panel the wall does not state is not compared.</summary>
    public bool HeldBy(CurtainFramingLive live)
    {
        if (!IsStated)
        {
            // Unstated framing always holds, even when live is null.
            return true;
        }

        if (live is not null
            && CurtainMullionSlots.All.All(slot => SlotHeld(Slots.Of(slot), live.Slots.GetValueOrDefault(slot))))
        {
            // With no effective panel the live panel is not compared. Otherwise the element must
            // carry a panel that holds it.
            return EffectivePanel is not { } panel
                || (live.Panel is { } livePanel
                    && FramingTypeResolution.PanelHolds(livePanel, panel));
        }

        return false;
    }

    private static bool SlotHeld(MullionSlotStatement statement, MullionTypeRecord held)
    {
        if (statement is null)
        {
            return true;
        }

        var spec = MullionTypeSpecs.SpecOf(statement);
        // A statement with no spec asks for no mullion, so it holds only when the slot is empty.
        return spec is null ? held is null : held is not null && MullionTypeSpecs.Holds(held, spec);
    }

    private string Canonical()
    {
        var slots = string.Join("|", CurtainMullionSlots.All.Select(slot =>
        {
            var statement = Slots.Of(slot);
            // "unset" (not stated) and "none" (stated empty) stay distinct, so the two give
            // different digests. Slot order follows CurtainMullionSlots.All.
            return statement is null ? "unset" : MullionTypeSpecs.SpecOf(statement) is { } spec ? MullionTypeSpecs.Canonical(spec) : "none";
        }));

        var panel = EffectivePanel;
        // Panel offset and thickness enter only when the panels are not empty, written in
        // micrometers.
        return slots + (panel is null ? string.Empty : "|panel=" + MullionTypeSpecs.Micrometers(panel.OffsetMeters) + "," + MullionTypeSpecs.Micrometers(panel.ThicknessMeters));
    }
}
