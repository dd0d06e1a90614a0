// Stand-in for Revit's API (Autodesk.Revit.DB): a cylindrical face's radius vectors.
namespace Autodesk.Revit.DB;

public partial class CylindricalFace
{
    private readonly XYZ[] _radii = [XYZ.Zero, XYZ.Zero];

    /// <summary>The radius vector in the first (0) or second (1) direction of the face.</summary>
    public XYZ get_Radius(int index) => _radii[index];
}
