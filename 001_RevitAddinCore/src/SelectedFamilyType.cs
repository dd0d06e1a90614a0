namespace RevitAddin.Core;

// One family + type pair the catalog offers — a single row the picker's list stands for. `Family` is
// the DSL name the model answers with, `TypeName` the Revit type's, `Category` the catalogued Revit
// category, and `PlacementHost` the placement the family comes in.
public sealed record SelectedFamilyType(
    string Family,
    string TypeName,
    string Category = "",
    string PlacementHost = "")
{
    // A wall, floor, ceiling, or roof host always needs an actual host, and so does a face when the
    // family is placed on a wall. Any other face is still a free-standing instance.
    public bool RequiresActualHost(string nativeHost) =>
        nativeHost is "wall" or "floor" or "ceiling" or "roof"
        || (nativeHost == "face" && PlacementHost == "wall");
}
