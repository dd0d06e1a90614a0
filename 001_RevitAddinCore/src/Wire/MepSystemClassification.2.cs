/*
 * System classifications sent as JSON through their own converter. NotStated is zero and the
 * default. Values follow member order, so SupplyAir is 1 and CableTrayConduit is 29; inserting a
 * member shifts every later number.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(MepSystemClassificationJsonConverter))]
public enum MepSystemClassification {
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
