/*
 * Three channels for a door operation; an unset value reads as NativeParameter.
 */
namespace RevitAddin.Core;

public enum DoorOperationChannel
{
    NativeParameter,
    FennoRaParameter,
    Silent,
}
