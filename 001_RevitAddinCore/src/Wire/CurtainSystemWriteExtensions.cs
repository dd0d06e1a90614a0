/*
 * Holds four curtain grid and panel enums, each tied to its own JSON converter type by attribute.
 * The first member of each is its zero default, so an unset layout reads as FixedDistance.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(CurtainGridJustificationJsonConverter))]
public enum CurtainGridJustification
{
    Beginning,
    End,
    Center,
}

[JsonConverter(typeof(CurtainGridLayoutJsonConverter))]
public enum CurtainGridLayout
{
    FixedDistance,
    FixedNumber,
    MaximumSpacing,
}

[JsonConverter(typeof(CurtainPanelKindJsonConverter))]
public enum CurtainPanelKind
{
    System,
    Empty,
}

[JsonConverter(typeof(CurtainPanelOverrideKindJsonConverter))]
public enum CurtainPanelOverrideKind
{
    Glazed,
    Solid,
    Empty,
    Custom,
}
