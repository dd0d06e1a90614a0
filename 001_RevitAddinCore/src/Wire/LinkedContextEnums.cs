/*
 * Linked-model enums with their own converters; the ack and entry status enums share five names in
 * one order but are separate types, so moving values between them needs a cast.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(LinkedContextAckStatusJsonConverter))]
public enum LinkedContextAckStatus {
    Loaded,
    NotLoaded,
    NotConformal,
    Nested,
    NotExported,
}

[JsonConverter(typeof(LinkedContextEntryStatusJsonConverter))]
public enum LinkedContextEntryStatus {
    Loaded,
    NotLoaded,
    NotConformal,
    Nested,
    NotExported,
}

[JsonConverter(typeof(LinkedModelRoleRoleJsonConverter))]
public enum LinkedModelRoleRole {
    ThisBuilding,
    BuildingOnSameLot,
}
