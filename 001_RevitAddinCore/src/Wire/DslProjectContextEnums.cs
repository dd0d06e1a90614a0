/*
 * Three project-context enums travel as JSON through their own converters. Member order sets the
 * numbers: Residential, IA and New are zero, while Unspecified is five rather than zero, so an
 * unset building type reads as Residential.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(DslProjectContextBuildingTypeJsonConverter))]
public enum DslProjectContextBuildingType
{
    Residential,
    Office,
    Retail,
    Mixed,
    Industrial,
    Unspecified,
}

[JsonConverter(typeof(DslProjectContextConstructionTypeJsonConverter))]
public enum DslProjectContextConstructionType
{
    IA,
    IB,
    IIA,
    IIB,
    IIIA,
    IIIB,
    IVA,
    IVB,
    IVC,
    IVHT,
    VA,
    VB,
}

[JsonConverter(typeof(DslProjectContextProjectStatusJsonConverter))]
public enum DslProjectContextProjectStatus
{
    New,
    Alteration,
    Existing,
}
