// Stand-in for Revit's API (Autodesk.Revit.DB): a tessellated solid: its shell components.
namespace Autodesk.Revit.DB;

public partial class TriangulatedSolidOrShell
{
    private readonly List<TriangulatedShellComponent> _components;

    internal TriangulatedSolidOrShell(List<TriangulatedShellComponent> components) { _components = components; }

    public int ShellComponentCount => _components.Count;
    public TriangulatedShellComponent GetShellComponent(int index) => _components[index];
}
