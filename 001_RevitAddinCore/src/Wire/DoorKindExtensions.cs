/*
 * Door kind and panel operation enums, each bound to its own JSON converter; Door and Swinging are
 * the zero defaults.
 */
using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

[JsonConverter(typeof(DoorKindJsonConverter))]
public enum DoorKind
{
    Door,
    Gate,
}

[JsonConverter(typeof(DoorPanelOperationJsonConverter))]
public enum DoorPanelOperation
{
    Swinging,
    DoubleActing,
    Sliding,
    Folding,
    Revolving,
    Rollingup,
    Fixedpanel,
    Userdefined,
}
