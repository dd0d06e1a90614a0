namespace RevitAddin.Core;

using System.Collections.Immutable;

/// <summary>
/// The framing a tendered curtain wall actually carries, read from its element idiom. Null at a slot the
/// shape does not carry.
/// </summary>
public sealed record CurtainFramingLive(
    IReadOnlyDictionary<MullionSlot, MullionTypeRecord> Slots,
    CurtainPanelTypeRecord Panel);
