using System.Text.Json.Serialization;

namespace RevitAddin.Core.Wire;

/// <summary>
/// None is the last member, at value 3, so a default value reads as ExteriorExit, not None.
/// </summary>
[JsonConverter(typeof(DoorExitRoleJsonConverter))]
public enum DoorExitRole
{
    ExteriorExit,
    InteriorExit,
    InteriorPassage,
    None,
}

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
