namespace RevitAddin.Core;

/// <summary>What the model holds about one structural material: its name,
/// its unique id, and whether it may be written.
/// </summary>
public sealed record StructuralMaterialLive(
    string Name, string UniqueId, bool Writable = true) {

    /// <summary>
    /// A null material is never held. Names compare ignoring case against the material's Revit
    /// name.
    /// </summary>
    public bool Holds(FramingMaterial? material) =>
        material is not null
        && Name.Equals(material.RevitMaterialName(),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether this material is the one last written: by the
    /// stamp's material id when it carries one, otherwise by name when no
    /// stamp exists.</summary>
    /// <param name="previous">The material the scheme carried before this
    /// push.</param>
    public bool IsLastWritten(
        FramingMaterial? previous, PlacedTypeRecord? stamp) =>
        stamp is { MaterialUid: { Length: > 0 } }
            ? UniqueId == stamp.MaterialUid
            : UniqueId.Length == 0 || (stamp is null && Holds(previous));
}
