namespace RevitAddin.Core;

/// <summary>
/// The role of an IFC product projected for a semantic object that has no Revit element. The
/// member's name is hashed into the projected GlobalId, so renaming one changes every id.
/// </summary>
public enum IfcProjectedRole
{
    Decomposition,
    Containment,
    LevelStampPropertySet,
    LevelStampProperty,
}
