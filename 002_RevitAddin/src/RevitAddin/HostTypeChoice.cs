using Autodesk.Revit.DB;

namespace RevitAddin;
/// <summary>
/// How one host type was resolved for a design — the single subject the layered
/// elements reconcile on. <see cref="StructureRebuilt"/> names what a match did
/// to the type: true when a name match's layers did not fit the design's
/// build-up and the ladder replaced them (the type is shared with every element
/// that uses it; <see cref="IsAdopted"/> is true exactly then); false when a
/// wrapping shell was rebuilt around the design's core (adopted iff it renamed
/// the type then, exact-named iff it found the structure already in place); and
/// never for a geometry match or a fitting name match. <see cref="MintFailed"/>
/// names a miss whose mint failed (the name or shell rebuild refused, or the mint
/// succeeded but its placeholder swap did not commit): <paramref name="TypeId"/> is
/// then the original base type (unmodified, gone only if the mint committed but
/// its caller's write was then refused — how a rebuild-path swap lands can race a
/// concurrent user), and the element fell back to the bare base type — NOT a template
/// match. A failed mint is never reported
/// <see cref="RevitAddin.Core.HostTypeToken.Minted"/>: "Created (uncertain)" and
/// "Not minting (names cleared)" must agree on what landed.
/// </summary>
internal readonly record struct HostTypeChoice(ElementId TypeId, bool StructureRebuilt, bool IsAdopted, bool MintFailed = false)
{
    /// <summary>A type the design's layers fit (geometry or fitting name match).</summary>
    public static HostTypeChoice Kept(ElementId typeId) => new(typeId, StructureRebuilt: false, IsAdopted: false);

    /// <summary>A type reconciled in place: adopted (<see cref="RevitAddin.Core.HostTypeToken.Adopted"/>)
    /// or already holding the structure (<see cref="RevitAddin.Core.HostTypeToken.Template"/>).</summary>
    public static HostTypeChoice Adopted(ElementId typeId) => new(typeId, StructureRebuilt: false, IsAdopted: true);

    /// <summary>A deliberate fallback: a design refused to name or reshape a type and the
    /// element kept the bare base type — reported as the base type, HonoredLayers,
    /// carrying the reason. Distinct from <c>Created (uncertain)</c>, which reports a successful
    /// mint to the user.</summary>
    public static HostTypeChoice FellBack(ElementId baseTypeId) => new(baseTypeId, StructureRebuilt: false, IsAdopted: false, MintFailed: true);
}
