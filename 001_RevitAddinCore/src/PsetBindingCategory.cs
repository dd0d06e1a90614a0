namespace RevitAddin.Core;

public enum PsetBindingCategory
{
    DuctAccessories,
    FireAlarmDevices,
    DuctSystems,
    PlumbingFixtures,
}
