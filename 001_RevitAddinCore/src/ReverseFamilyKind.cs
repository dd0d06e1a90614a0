namespace RevitAddin.Core;

public enum ReverseFamilyKind
{
    Column,
    Footing,
    Framing,
    Elevator,
    Door,
    Window,
    Floor,
    MassInPlace,
    Foundation,
    SpecialtyEquipment,
    Other,
}
