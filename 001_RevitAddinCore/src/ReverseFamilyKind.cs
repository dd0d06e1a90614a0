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
    SpecialtyEquipment,
    Other,
    Foundation = Footing,
}
