/*
 * Defines the MEP system classifications carried on the wire and a System.Text.Json converter that
 * turns each one into a fixed snake_case string and back. The attribute on the enum attaches the
 * converter wherever the type is serialized, including the nullable Classification and DrainedAs
 * properties of MepSystem. Read looks the incoming string up in one switch, and Write maps the
 * member to its string in a second switch. The two tables must list the same pairs, or a value
 * written by one side cannot be read by the other.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// Because the JSON form comes from the string tables, members can be reordered or renamed in C#
/// without changing the wire format. Their implicit integer values, however, shift with any
/// reorder.
/// </summary>
[JsonConverter(typeof(MepSystemClassificationJsonConverter))]
public enum MepSystemClassification
{
    /// <summary>
    /// NotStated is the zero value, so default(MepSystemClassification) and an unset non-nullable
    /// field both mean NotStated rather than absent. Absence is expressed through nullable
    /// properties instead.
    /// </summary>
    NotStated,
    SupplyAir,
    ReturnAir,
    ExhaustAir,
    OtherAir,
    DataCircuit,
    PowerCircuit,
    SupplyHydronic,
    ReturnHydronic,
    Telephone,
    Security,
    FireAlarm,
    NurseCall,
    Controls,
    Communication,
    CondensateDrain,
    Sanitary,
    Vent,
    Storm,
    DomesticHotWater,
    DomesticColdWater,
    Recirculation,
    OtherPipe,
    FireProtectWet,
    FireProtectDry,
    FireProtectPreaction,
    FireProtectOther,
    PowerBalanced,
    PowerUnbalanced,
    CableTrayConduit,
}

/// <summary>
/// Internal, so it is reached only through the attribute on the enum or from code in this assembly.
/// </summary>
internal sealed class MepSystemClassificationJsonConverter : JsonConverter<MepSystemClassification>
{
    public override MepSystemClassification Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options
    )
    {
        var raw = WireJson.ReadString(ref reader, "MepSystemClassification");
        // Keys must match exactly and case-sensitively, so "Supply_Air" or "supplyAir" fall to the
        // final arm. That arm throws whatever WireJson.NoMember builds from the type name and the
        // raw text. Adding a member means adding a line here and one in Write.
        return raw switch
        {
            "not_stated" => MepSystemClassification.NotStated,
            "supply_air" => MepSystemClassification.SupplyAir,
            "return_air" => MepSystemClassification.ReturnAir,
            "exhaust_air" => MepSystemClassification.ExhaustAir,
            "other_air" => MepSystemClassification.OtherAir,
            "data_circuit" => MepSystemClassification.DataCircuit,
            "power_circuit" => MepSystemClassification.PowerCircuit,
            "supply_hydronic" => MepSystemClassification.SupplyHydronic,
            "return_hydronic" => MepSystemClassification.ReturnHydronic,
            "telephone" => MepSystemClassification.Telephone,
            "security" => MepSystemClassification.Security,
            "fire_alarm" => MepSystemClassification.FireAlarm,
            "nurse_call" => MepSystemClassification.NurseCall,
            "controls" => MepSystemClassification.Controls,
            "communication" => MepSystemClassification.Communication,
            "condensate_drain" => MepSystemClassification.CondensateDrain,
            "sanitary" => MepSystemClassification.Sanitary,
            "vent" => MepSystemClassification.Vent,
            "storm" => MepSystemClassification.Storm,
            "domestic_hot_water" => MepSystemClassification.DomesticHotWater,
            "domestic_cold_water" => MepSystemClassification.DomesticColdWater,
            "recirculation" => MepSystemClassification.Recirculation,
            "other_pipe" => MepSystemClassification.OtherPipe,
            "fire_protect_wet" => MepSystemClassification.FireProtectWet,
            "fire_protect_dry" => MepSystemClassification.FireProtectDry,
            "fire_protect_preaction" => MepSystemClassification.FireProtectPreaction,
            "fire_protect_other" => MepSystemClassification.FireProtectOther,
            "power_balanced" => MepSystemClassification.PowerBalanced,
            "power_unbalanced" => MepSystemClassification.PowerUnbalanced,
            "cable_tray_conduit" => MepSystemClassification.CableTrayConduit,
            { } => throw WireJson.NoMember("MepSystemClassification", raw),
        };
    }

    /// <summary>
    /// Each defined member is written as exactly one JSON string token; for example, PowerBalanced
    /// becomes "power_balanced". Nothing is written for an undefined value, because the switch
    /// throws before WriteStringValue runs.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        MepSystemClassification value,
        JsonSerializerOptions options
    )
    {
        // The discard arm catches integers cast to the enum that name no member. For example,
        // (MepSystemClassification)30 is one past CableTrayConduit, which is 29.
        writer.WriteStringValue(
            value switch
            {
                MepSystemClassification.NotStated => "not_stated",
                MepSystemClassification.SupplyAir => "supply_air",
                MepSystemClassification.ReturnAir => "return_air",
                MepSystemClassification.ExhaustAir => "exhaust_air",
                MepSystemClassification.OtherAir => "other_air",
                MepSystemClassification.DataCircuit => "data_circuit",
                MepSystemClassification.PowerCircuit => "power_circuit",
                MepSystemClassification.SupplyHydronic => "supply_hydronic",
                MepSystemClassification.ReturnHydronic => "return_hydronic",
                MepSystemClassification.Telephone => "telephone",
                MepSystemClassification.Security => "security",
                MepSystemClassification.FireAlarm => "fire_alarm",
                MepSystemClassification.NurseCall => "nurse_call",
                MepSystemClassification.Controls => "controls",
                MepSystemClassification.Communication => "communication",
                MepSystemClassification.CondensateDrain => "condensate_drain",
                MepSystemClassification.Sanitary => "sanitary",
                MepSystemClassification.Vent => "vent",
                MepSystemClassification.Storm => "storm",
                MepSystemClassification.DomesticHotWater => "domestic_hot_water",
                MepSystemClassification.DomesticColdWater => "domestic_cold_water",
                MepSystemClassification.Recirculation => "recirculation",
                MepSystemClassification.OtherPipe => "other_pipe",
                MepSystemClassification.FireProtectWet => "fire_protect_wet",
                MepSystemClassification.FireProtectDry => "fire_protect_dry",
                MepSystemClassification.FireProtectPreaction => "fire_protect_preaction",
                MepSystemClassification.FireProtectOther => "fire_protect_other",
                MepSystemClassification.PowerBalanced => "power_balanced",
                MepSystemClassification.PowerUnbalanced => "power_unbalanced",
                MepSystemClassification.CableTrayConduit => "cable_tray_conduit",
                _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
            }
        );
    }
}
